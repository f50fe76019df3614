/*
 * Value type bundling one diary entry's day, title, text and photo.
 */
namespace Game.Contracts
{
    public struct DiaryView
    {
        public string day;
        public string title;
        public string text;
        public string photo;
    }
}
