namespace Game.Contracts
{
    // 按需 AI 的执行通道：小脑解析出动作与取值一次，在各 System 内执行
    // （先问后做，动作 id 只从 action-catalog.json 来）。调用方负责问是。
    public interface IAssistantTools
    {
        string Catalog { get; }     // assets/prompts/action-catalog.json 的原文
        string State { get; }       // 当前状态行（季节·天气·室内光·装扮·订阅等）
        /// <summary>
        /// As an out parameter, note is assigned on every return path, including when Run returns
        /// false.
        /// </summary>
        bool Run(string action, string value, out string note);  // note：给说话气泡的短句
    }
}
