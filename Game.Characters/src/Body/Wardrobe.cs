/*
 * This keeps the character's chosen outfit, legwear and shoe settings in the save. It applies them
 * by swapping textures, the jacket mesh and blend-shape weights on renderers found by name. Awake
 * loads and repairs the saved state. Start locates renderers and makes per-instance material
 * copies, and it must run before Apply can act. Apply is the single place that writes visuals,
 * then saves and publishes OutfitChanged. A season change only requests a ChangeClothes activity,
 * and the new outfit is applied when that activity ends. OnDisable puts the original materials and
 * mesh back, and OnEnable rebuilds the copies if Start already ran.
 */
using System;
using System.Collections.Generic;
using Game.Characters.Life;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 角色的几套衣服：按季节自动选，也可以固定一套。
    /// 裤袜、鞋、光脚可以单独选，选择存进存档。
    ///
    /// 短袖是把下臂和手上的袖子三角形从网格里切掉；袜长用 knee-socks 的形状键切换。
    /// 季节变了且自动选的是另一套时，请生活导演播 ChangeClothes，
    /// 动作结束后才换上新衣服。
    /// </summary>
    public sealed class Wardrobe : MonoBehaviour, IWardrobe
    {
        [Serializable]
        public sealed class Outfit
        {
            /// <summary>
            /// costume names a texture under Resources/Outfits; if it is empty or fails to load,
            /// the jacket keeps the texture it started with.
            /// </summary>
            public string id, label, costume;          // "" = 原贴图
            public bool shortSleeves;
            /// <summary>
            /// "knee" has no blend shape of its own: it is the sock mesh with the four other shapes
            /// at 0, plus body_knee on the body.
            /// </summary>
            public string socks = "knee";              // none / knee / high / crew / socks / anklet
            public string legwear = "";                // 空 = 不穿裤袜，否则是 legwears 里的 id
        }
        /// <summary>
        /// Desired looks these up by the ids "white", "summer", "original" and "winter"; if one is
        /// renamed, that season falls back to index 0.
        /// </summary>
        [SerializeField] public List<Outfit> outfits = new List<Outfit>
        {
            new Outfit { id = "original", label = "原来那套", costume = "", socks = "knee" },
            new Outfit { id = "white", label = "纯白卫衣", costume = "Rusk_Costume_White", socks = "crew" },
            new Outfit { id = "summer", label = "夏 · 海盐蓝短袖", costume = "Rusk_Costume_Summer", shortSleeves = true, socks = "anklet" },
            new Outfit { id = "winter", label = "冬 · 藏青雪花 + 黑丝", costume = "Rusk_Costume_Winter", socks = "none", legwear = "black_sheer" },
        };

        /// <summary>贴图从 Resources/Outfits/Legwear_&lt;id&gt; 加载，画在 body_2 的贴图上；
        /// mesh3d 的裤袜由 StockingMesh 显示。</summary>
        [Serializable]
        public sealed class Legwear
        {
            public string id, label;
            public bool mesh3d;                                 // 立体网格丝袜（StockingMesh）
            /// <summary>
            /// Apply writes rim into the alpha of rimColor before sending it to the shader.
            /// </summary>
            public float rim = 0.75f;                           // 边缘暗影强度（0..1）
            public Color rimColor = new Color(0.02f, 0.02f, 0.03f, 1f);  // 边缘暗影颜色 = 丝袜的暗边
        }
        [SerializeField] public List<Legwear> legwears = new List<Legwear>
        {
            new Legwear { id = "black_sheer", label = "黑丝（薄）", rim = 0.75f },
            new Legwear { id = "black_opaque", label = "黑色厚裤袜", rim = 0.35f },
            new Legwear { id = "white_sheer", label = "白丝", rim = 0.25f, rimColor = new Color(0.55f, 0.55f, 0.6f, 1f) },
            new Legwear { id = "nude_sheer", label = "肉色丝袜", rim = 0.35f, rimColor = new Color(0.45f, 0.3f, 0.25f, 1f) },
            new Legwear { id = "gray_sheer", label = "灰丝", rim = 0.55f, rimColor = new Color(0.15f, 0.14f, 0.16f, 1f) },
            new Legwear { id = "black_thigh", label = "黑色过膝丝袜（立体 · 可以拉）", mesh3d = true },
            new Legwear { id = "white_thigh", label = "白色过膝丝袜", rim = 0.25f, rimColor = new Color(0.55f, 0.55f, 0.6f, 1f) },
            new Legwear { id = "seam", label = "后缝线黑丝", rim = 0.75f },
            new Legwear { id = "stripe_thigh", label = "条纹过膝袜", rim = 0.15f },
        };

        const string Key = "wardrobe";
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int Cull = Shader.PropertyToID("_Cull");
        /// <summary>
        /// The cache is static, so all wardrobes share it. A cached entry that is null is loaded
        /// again on the next request, so a missing texture warns each time.
        /// </summary>
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();

        [Serializable] class State
        {
            public bool noShoes;          // 不穿鞋
            public bool barefoot;         // 光脚：袜子、裤袜、鞋都不穿
            public string fixedId = "";   // 空 = 跟着季节
            public string current = "";
            /// <summary>
            /// Three states: "&lt;outfit&gt;" follows the outfit's legwear, "" means no legwear,
            /// and any other value is a legwears id.
            /// </summary>
            public string legwear = "<outfit>";  // <outfit> = 跟随套装默认, "" = 纯衣不套袜
            // "thigh_3d" 是旧存档里的值，读档时换成 black_thigh
        }
        State s;

        ActivityRunner runner;

        /// <summary>
        /// All four renderers are matched by exact GameObject name in Start; sneakers is optional,
        /// and the others disable the component if missing.
        /// </summary>
        SkinnedMeshRenderer parker, socks, body, sneakers;
        Material parkerMat, socksMat, bodyMat;
        /// <summary>
        /// These are the shared materials captured in Start and put back by Restore.
        /// </summary>
        Material parkerOrig, socksOrig, bodyOrig;
        /// <summary>
        /// parkerShort is built on first use and reused; Restore destroys it.
        /// </summary>
        Mesh parkerMesh, parkerShort;
        Texture costumeTex0, bodyTex0;
        /// <summary>
        /// current stays -1 until the first Apply, and the legwear and shoe setters skip applying
        /// while it is -1.
        /// </summary>
        int current = -1;

        void Awake()
        {
            s = SaveGame.Get<State>(Key);
            // Awake repairs the saved state before anything reads it: a null legwear, a fixed
            // outfit that no longer exists and a removed legwear id all fall back to following the
            // season or the outfit.
            if (s.legwear == null) s.legwear = "<outfit>";   // 旧存档迁移
            if (!string.IsNullOrEmpty(s.fixedId) && outfits.FindIndex(o => o.id == s.fixedId) < 0)
                s.fixedId = "";                   // 固定的那套已不存在时，退回自动，不让旧值挡住切换
            if (s.legwear == "thigh_3d") s.legwear = "black_thigh";  // 旧 id，换成立体网格丝袜
            if (s.legwear != "<outfit>" && s.legwear != ""
                && legwears.FindIndex(l => l.id == s.legwear) < 0) s.legwear = "<outfit>";  // 被删的裤袜回退跟随套装
        }

        void OnEnable()
        {
            Services.Register<IWardrobe>(this);
            Events.Subscribe<SeasonChanged>(OnSeason);
            // 再次启用时（Start 已经跑过）：重新做材质副本、重新订阅，再穿上该穿的那套
            if (parkerOrig)
            {
                // On the first enable runner is still null and Start subscribes instead, so the
                // handler is never added twice.
                if (runner != null) runner.Ended += OnActivityEnded;
                MakeCopies();
                // Restore destroyed the short mesh, but Destroy takes effect only at the end of
                // the frame, so the reference is cleared by hand to force a rebuild.
                parkerShort = null;
                Apply(Desired());
            }
        }

        void OnDisable()
        {
            Services.Unregister<IWardrobe>(this);
            Events.Unsubscribe<SeasonChanged>(OnSeason);
            if (runner != null) runner.Ended -= OnActivityEnded;
            Restore();
        }

        void Start()
        {
            runner = GetComponent<ActivityRunner>();
            if (runner != null) runner.Ended += OnActivityEnded;

            var face = GetComponentInParent<CharacterFace>();
            // The search covers inactive children too, under the CharacterFace's object or,
            // failing that, the scene root.
            foreach (var r in (face ? face.transform : transform.root).GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name == "parker") parker = r;
                else if (r.name == "knee-socks") socks = r;
                else if (r.name == "body_2") body = r;
                else if (r.name == "sneakers") sneakers = r;
            }
            if (!parker || !socks || !body)
            {
                Debug.LogWarning("[Wardrobe] 没找到 parker / knee-socks / body_2，衣服不换");
                enabled = false;
                return;
            }

            // The originals must be captured before MakeCopies replaces sharedMaterial, or Restore
            // would have nothing to return to.
            parkerOrig = parker.sharedMaterial;
            socksOrig = socks.sharedMaterial;
            bodyOrig = body.sharedMaterial;
            costumeTex0 = parkerOrig.GetTexture(MainTex);
            bodyTex0 = bodyOrig.GetTexture(MainTex);

            MakeCopies();

            // The untouched mesh is kept so long-sleeve outfits and Restore can switch back from
            // the cut copy.
            parkerMesh = parker.sharedMesh;
            Apply(Desired());
        }

        void MakeCopies()
        {
            // Each call makes fresh copies so texture and float changes never reach the shared
            // assets; the previous copies were destroyed by Restore.
            parkerMat = new Material(parkerOrig) { name = parkerOrig.name + " (wardrobe)" };
            socksMat = new Material(socksOrig) { name = socksOrig.name + " (wardrobe socks)" };
            bodyMat = new Material(bodyOrig) { name = bodyOrig.name + " (wardrobe)" };
            // 关掉背面剔除，衣服从里面看也画得出来。
            if (parkerMat.HasProperty(Cull)) parkerMat.SetFloat(Cull, 0f);
            if (parkerMat.HasProperty("_FlipNormal")) parkerMat.SetFloat("_FlipNormal", 1f);  // 反面也按正面的法线受光
            parker.sharedMaterial = parkerMat;
            socks.sharedMaterial = socksMat;
            body.sharedMaterial = bodyMat;
        }

        void Restore()
        {
            if (parker) { parker.sharedMaterial = parkerOrig; if (parkerMesh) parker.sharedMesh = parkerMesh; }
            if (socks) { socks.sharedMaterial = socksOrig; socks.enabled = true; }
            if (sneakers) sneakers.enabled = true;
            if (body) body.sharedMaterial = bodyOrig;
            // The renderers already point back at the originals here, so destroying the copies
            // leaves nothing referencing them.
            foreach (var m in new[] { parkerMat, socksMat, bodyMat })
                if (m) Destroy(m);
            if (parkerShort) Destroy(parkerShort);
        }

        // ----- 对外 -----
        public int Count => outfits.Count;
        public string Id(int i) => outfits[i].id;
        public string Label(int i) => outfits[i].label;
        public int Current => current;
        public bool Auto => string.IsNullOrEmpty(s.fixedId);

        public void Choose(int i)
        {
            // Any index out of range, such as -1, clears the fixed outfit and returns to following
            // the season.
            s.fixedId = i < 0 || i >= outfits.Count ? "" : outfits[i].id;
            Store();
            int want = Desired();
            // The line is spoken only when the outfit actually changes.
            if (want != current) { Apply(want); Say(want); }
        }

        public int LegwearCount => legwears.Count;
        public string LegwearLabel(int i) => legwears[i].label;
        /// <summary>
        /// Returns -2 when following the outfit, -1 for none, otherwise the index; Awake keeps the
        /// saved id valid, so FindIndex finds it.
        /// </summary>
        public int LegwearChoice => s.legwear == "<outfit>" ? -2 : string.IsNullOrEmpty(s.legwear) ? -1 : legwears.FindIndex(l => l.id == s.legwear);
        /// <summary>
        /// Indices of -2 or less, or past the end, map back to following the outfit.
        /// </summary>
        public void ChooseLegwear(int i) { s.legwear = i <= -2 ? "<outfit>" : i == -1 ? "" : i < legwears.Count ? legwears[i].id : "<outfit>"; Store(); if (current >= 0) Apply(current); }

        public bool Shoes => !s.noShoes;
        /// <summary>
        /// Putting shoes on also ends barefoot, while turning barefoot on forces shoes off; turning
        /// barefoot off leaves shoes off.
        /// </summary>
        public void SetShoes(bool on) { s.noShoes = !on; if (on) s.barefoot = false; Store(); if (current >= 0) Apply(current); }

        public bool Barefoot => s.barefoot;
        public void SetBarefoot(bool on) { s.barefoot = on; if (on) s.noShoes = true; Store(); if (current >= 0) Apply(current); }

        // ----- 季节 -----
        int Desired()
        {
            // A fixed outfit that still exists wins; otherwise the season decides.
            if (!Auto)
            {
                int i = outfits.FindIndex(o => o.id == s.fixedId);
                if (i >= 0) return i;
            }
            // Without a calendar service, the "original" outfit is used.
            var cal = Services.Get<ICalendar>();
            string want = cal == null ? "original"
                : cal.Season == Game.Contracts.Season.Spring ? "white"
                : cal.Season == Game.Contracts.Season.Summer ? "summer"
                : cal.Season == Game.Contracts.Season.Autumn ? "original"
                : "winter";
            int k = outfits.FindIndex(o => o.id == want);
            return k < 0 ? 0 : k;
        }

        void OnSeason(SeasonChanged e)
        {
            // A fixed outfit ignores the seasons, and nothing is requested if the season's outfit
            // is already worn.
            if (!Auto || Desired() == current) return;
            // 换季不直接换：醒着时请她去换衣服，动作结束时再换上。
            var life = GetComponent<LifeDirector>();
            // While asleep no request is made, so the old outfit stays until a later ChangeClothes
            // ends or an outfit is chosen.
            if (life != null && !life.Asleep) life.Request("ChangeClothes", "换季了，换身衣服");
        }

        // ActivityRunner 的统一结束事件：换衣动作结束时换上该穿的那套。
        void OnActivityEnded(string id)
        {
            // Every activity ending arrives here, so everything except ChangeClothes is ignored.
            if (id != "ChangeClothes") return;
            int want = Desired();
            if (want != current) { Apply(want); Say(want); }
        }

        void Say(int i)
        {
            // Unlisted ids, "original" included, get the last line.
            string t = outfits[i].id == "summer" ? "换上短袖啦，凉快多了。"
                     : outfits[i].id == "winter" ? "冬天的衣服，暖和～"
                     : outfits[i].id == "white" ? "白色的，好看吗？"
                     : "还是这件最习惯。";
            Events.Publish(new CharacterSaid { text = t, seconds = 4f });
        }

        // ----- 换装 -----
        static Texture2D Tex(string name)
        {
            // A null result makes Apply fall back to the starting textures.
            if (string.IsNullOrEmpty(name)) return null;
            if (texCache.TryGetValue(name, out var t) && t) return t;
            t = Resources.Load<Texture2D>("Outfits/" + name);
            if (!t) Debug.LogWarning("[Wardrobe] 没找到贴图 Outfits/" + name);
            texCache[name] = t;
            return t;
        }

        void Apply(int i)
        {
            // Before Start has made the copies, parkerMat is null and the call does nothing, so
            // setters used early only save.
            if (i < 0 || i >= outfits.Count || !parkerMat) return;
            var o = outfits[i];
            var tex = Tex(o.costume);
            parkerMat.SetTexture(MainTex, tex ? tex : costumeTex0);
            socksMat.SetTexture(MainTex, tex ? tex : costumeTex0);   // 袜子和衣服用同一张贴图

            if (o.shortSleeves)
            {
                // The sleeves are cut from the long-sleeve mesh once and the result is reused.
                if (!parkerShort) parkerShort = CutSleeves(parkerMesh, parker.bones);
                parker.sharedMesh = parkerShort;                     // 下臂缩放会把整只袖子收拢，只能换网格
                parkerMat.SetFloat(Cull, 0);
            }
            else
            {
                parker.sharedMesh = parkerMesh;
                parkerMat.SetFloat(Cull, 0);
            }
            // SetShape ignores shape names the mesh does not have, so rigs without this shape are
            // left alone.
            SetShape(body, "kisekae_Lower Arm", o.shortSleeves ? 0f : 100f);

            // 裤袜可以单独选；<outfit> 时跟着套装，光脚时不穿
            string lwId = s.legwear == "<outfit>" ? o.legwear : s.legwear;
            // Barefoot overrides any legwear, and an id that is not in legwears yields null, which
            // means no legwear.
            var lw = s.barefoot || string.IsNullOrEmpty(lwId) ? null : legwears.Find(l => l.id == lwId);
            // Any legwear, or barefoot, hides the sock mesh; with summer plus black_sheer the
            // anklets disappear.
            string sock = lw != null || s.barefoot ? "none" : o.socks;
            socks.enabled = sock != "none";
            // At most one sock shape is set to 100; "knee" and "none" leave all four at 0.
            SetShape(socks, "high-socks", sock == "high" ? 100f : 0f);
            SetShape(socks, "crew-socks5", sock == "crew" ? 100f : 0f);
            SetShape(socks, "socks", sock == "socks" ? 100f : 0f);
            SetShape(socks, "anklet-socks", sock == "anklet" ? 100f : 0f);
            SetShape(body, "body_knee", sock == "knee" || sock == "high" ? 100f : 0f);
            bool stocking3d = lw != null && lw.mesh3d;
            StockingMesh sm = GetComponent<StockingMesh>();
            if (!sm) sm = GetComponentInParent<StockingMesh>();
            // The 3D stocking is toggled on a StockingMesh on this object or a parent, and the
            // texture path below is then skipped.
            if (sm) sm.wear = stocking3d;
            if (lw != null && !stocking3d)
            {       // 贴图裤袜画在 body_2 的贴图上，边缘暗影给出丝袜的暗边
                var lt = Tex("Legwear_" + lw.id);
                bodyMat.SetTexture(MainTex, lt ? lt : bodyTex0);
                bodyMat.SetFloat("_UseRimShade", 1f);
                var rc = lw.rimColor; rc.a = lw.rim;                 // 强度放在颜色的 alpha 里
                bodyMat.SetColor("_RimShadeColor", rc);
                // If the mask texture is missing, Tex returns null and the mask slot is cleared.
                bodyMat.SetTexture("_RimShadeMask", Tex("Legwear_" + lw.id + "_Mask"));
                bodyMat.SetFloat("_RimShadeBorder", 0.45f);
                bodyMat.SetFloat("_RimShadeBlur", 0.55f);
                bodyMat.SetFloat("_RimShadeFresnelPower", 1.6f);
                bodyMat.SetFloat("_RimShadeNormalStrength", 1f);
            }
            else if (lw == null || stocking3d)
            {
                // 没有贴图裤袜：恢复原来的贴图和边缘暗影
                bodyMat.SetTexture(MainTex, bodyTex0);
                // The rim shading toggle is copied from the original material, or turned off if
                // that material lacks the property.
                bodyMat.SetFloat("_UseRimShade", bodyOrig.HasProperty("_UseRimShade") ? bodyOrig.GetFloat("_UseRimShade") : 0f);
            }
            bool wantShoes = !s.noShoes;
            // Shoes follow noShoes alone; barefoot reaches here only through SetBarefoot having
            // set noShoes.
            if (sneakers) sneakers.enabled = wantShoes;
            SetShape(body, "kisekae_Foot", wantShoes ? 100f : 0f);
            SetShape(body, "body_shoes_×", wantShoes ? 0f : 100f);
            SetShape(socks, "socks_shoes_×", wantShoes ? 0f : 100f);
            current = i;
            s.current = o.id;
            // Every apply saves, including the one made on re-enable.
            Store();
            Game.Core.Hud.SetLine("26 衣服", "衣服：" + o.label + (Auto ? "（跟着季节）" : "（固定）")
                + " · 丝袜：" + (lw != null ? lw.label : "无")
                + " · " + (s.barefoot ? "光脚" : wantShoes ? "穿鞋" : "不穿鞋"));
            Events.Publish(new OutfitChanged { id = o.id });
        }

        static void SetShape(SkinnedMeshRenderer r, string name, float w)
        {
            // A renderer or mesh that is missing, or a shape name that is not found, is silently
            // skipped.
            if (!r || !r.sharedMesh) return;
            int k = r.sharedMesh.GetBlendShapeIndex(name);
            if (k >= 0) r.SetBlendShapeWeight(k, w);
        }

        // 下臂和手的权重超过一半的顶点算袖子；三个顶点都是袖子的三角形去掉
        static Mesh CutSleeves(Mesh src, Transform[] bones)
        {
            // The cut is made on a copy, so the shared source mesh and its other users keep their
            // sleeves.
            var m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + " (short)";
            var bw = src.boneWeights;
            var cut = new bool[bw.Length];
            for (int v = 0; v < bw.Length; v++)
            {
                var w = bw[v];
                float arm = 0;
                if (IsLower(bones, w.boneIndex0)) arm += w.weight0;
                if (IsLower(bones, w.boneIndex1)) arm += w.weight1;
                if (IsLower(bones, w.boneIndex2)) arm += w.weight2;
                if (IsLower(bones, w.boneIndex3)) arm += w.weight3;
                // Example: 0.6 on LowerArm plus 0.4 on UpperArm sums to 0.6 and the vertex is cut;
                // exactly 0.5 is kept.
                cut[v] = arm > 0.5f;
            }
            for (int sm = 0; sm < m.subMeshCount; sm++)
            {
                var tris = m.GetTriangles(sm);
                var kept = new List<int>(tris.Length);
                // A triangle is dropped only when all three of its vertices are cut, so triangles
                // at the sleeve edge stay and the hem has no gap.
                for (int t = 0; t < tris.Length; t += 3)
                    if (!cut[tris[t]] || !cut[tris[t + 1]] || !cut[tris[t + 2]])
                    { kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]); }
                // Only indices are removed; the vertex arrays keep their length, so bone weights
                // and blend shapes still line up.
                m.SetTriangles(kept, sm);
            }
            return m;
        }

        static bool IsLower(Transform[] bones, int i)
        {
            // Bone slots that are out of range or empty count as not part of the sleeve.
            if (i < 0 || i >= bones.Length || !bones[i]) return false;
            string n = bones[i].name;
            return n.Contains("LowerArm") || n.Contains("Hand");
        }

        /// <summary>
        /// Each change is written and flushed at once.
        /// </summary>
        void Store() { SaveGame.Set(Key, s); SaveGame.Flush(false); }
    }
}
