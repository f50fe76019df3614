/*
 * Builds the phone's look (wallpaper, case, frame, theme, icon style, icon shape and charm) from
 * seven persisted string ids, one per section. Each static Item table maps ids to display names
 * and colors, and index 0 of each table is the fallback. The constructor captures the scene's
 * default wallpaper and the existing app tiles, adds the charm and calls ApplyAll. Set saves a
 * choice and calls ApplyAll again, so every section is redrawn from storage on each change.
 * Wallpaper and case-pattern textures are either generated pixel by pixel or loaded from
 * Resources, then cached per instance.
 */
using System;
using System.Collections.Generic;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>抽屉外观：手机的壁纸、壳、边框、主题、图标风格、图标形状和挂件。</summary>
    public sealed class PhoneLook
    {
        /// <summary>纯数据表：id 用来存档，色值自己定。</summary>
        public sealed class Item
        {
            /// <summary>
            /// id is the value written to storage and matched by Get; pat names a procedural case
            /// pattern and stays null for plain items, which makes PatternTexture return null.
            /// </summary>
            public string id, name, pat;
            /// <summary>
            /// Passed to Member.Locked by Get; when that reports locked, Get falls back to index 0.
            /// </summary>
            public bool member; // 会员项
            /// <summary>
            /// How a and b are used differs by table: wallpaper gradient ends, case face and side,
            /// frame light and dark edges, charm colors.
            /// </summary>
            public Color a, b;  // 两端色/图标色
        }

        /// <summary>
        /// Only the first three entries carry colors, because WallTexture generates only those ids.
        /// Every other id except "earth" is loaded as "PhoneWalls/" + id from Resources, and
        /// "earth" keeps the scene's own background.
        /// </summary>
        public static readonly Item[] Walls = {
            new Item { id = "earth", name = "地球" },                                              // 保留默认
            new Item { id = "dots", name = "樱粉网点", a = new Color(.98f, .8f, .86f), b = new Color(.93f, .62f, .74f) },
            new Item { id = "dusk", name = "晚霞", a = new Color(.99f, .72f, .55f), b = new Color(.46f, .36f, .72f) },
            new Item { id = "stars", name = "星空", a = new Color(.1f, .12f, .3f), b = new Color(.02f, .02f, .08f) },
            new Item { id = "station_window", name = "轨道窗", member = false },                     // 照片壁纸
            new Item { id = "desk_lamp", name = "台灯夜", member = false },
            new Item { id = "rainy_window", name = "雨窗", member = true },
            new Item { id = "sakura_night", name = "夜樱", member = true },
            new Item { id = "cloud_sea", name = "云海", member = true },
            new Item { id = "aurora", name = "极光", member = true },
            new Item { id = "earthrise", name = "地出", member = true },
            new Item { id = "summer_sky", name = "夏日", member = true },
            new Item { id = "nebula", name = "星云", member = true },
            new Item { id = "autumn_street", name = "秋街", member = true },
            new Item { id = "winter_town", name = "雪镇", member = true },
            new Item { id = "ocean_beach", name = "海边", member = true },
        };

        /// <summary>
        /// The case's a color fills the phone body and the side gets b; entries with pat also get a
        /// tiled texture drawn over the body.
        /// </summary>
        public static readonly Item[] Cases = {
            new Item { id = "midnight", name = "无壳", a = new Color(.1f, .09f, .12f), b = new Color(.035f, .03f, .05f) },
            new Item { id = "clear", name = "透明壳", a = new Color(.86f, .9f, .98f, .45f), b = new Color(.8f, .86f, 1f, .35f) },
            new Item { id = "sakura", name = "樱花粉", a = new Color(.98f, .7f, .8f), b = new Color(.86f, .48f, .62f) },
            new Item { id = "mint", name = "薄荷绿", a = new Color(.62f, .9f, .8f), b = new Color(.36f, .7f, .6f) },
            new Item { id = "lavender", name = "薰衣草", a = new Color(.78f, .7f, .96f), b = new Color(.55f, .45f, .82f), member = true },
            new Item { id = "sky", name = "天空蓝", a = new Color(.6f, .78f, .98f), b = new Color(.36f, .54f, .86f), member = true },
            new Item { id = "lemon", name = "柠檬黄", a = new Color(1f, .9f, .5f), b = new Color(.86f, .7f, .25f), member = true },
            new Item { id = "p_dots", name = "波点", pat = "dots", a = new Color(.98f, .66f, .78f), b = new Color(.84f, .45f, .6f), member = true },
            new Item { id = "p_stars", name = "星星", pat = "stars", a = new Color(.16f, .18f, .4f), b = new Color(.1f, .1f, .26f), member = true },
            new Item { id = "p_hearts", name = "爱心", pat = "hearts", a = new Color(1f, .82f, .88f), b = new Color(.9f, .5f, .62f), member = true },
            new Item { id = "p_checker", name = "格纹", pat = "checker", a = new Color(.8f, .74f, .96f), b = new Color(.58f, .5f, .84f), member = true },
            new Item { id = "p_stripes", name = "条纹", pat = "stripes", a = new Color(.6f, .88f, .8f), b = new Color(.34f, .66f, .58f), member = true },
            new Item { id = "p_glitter", name = "闪粉", pat = "glitter", a = new Color(.82f, .74f, .98f), b = new Color(.56f, .46f, .84f), member = true },
            new Item { id = "p_cow", name = "奶牛", pat = "cow", a = new Color(.98f, .97f, .95f), b = new Color(.3f, .28f, .3f), member = true },
            new Item { id = "p_berry", name = "草莓", pat = "berry", a = new Color(.94f, .32f, .4f), b = new Color(.7f, .18f, .26f), member = true },
        };

        /// <summary>
        /// ApplyFrame paints top and left borders with a and right and bottom with b. The "rainbow"
        /// entry's colors are ignored in favour of four fixed edge colors.
        /// </summary>
        public static readonly Item[] Frames = {
            new Item { id = "default", name = "原色", a = new Color(1f, 1f, 1f, .62f), b = new Color(1f, 1f, 1f, .18f) },
            new Item { id = "silver", name = "银色", a = new Color(.96f, .97f, 1f), b = new Color(.62f, .64f, .7f) },
            new Item { id = "gold", name = "香槟金", a = new Color(1f, .92f, .7f), b = new Color(.76f, .6f, .34f) },
            new Item { id = "rose", name = "玫瑰金", a = new Color(1f, .82f, .78f), b = new Color(.8f, .52f, .5f) },
            new Item { id = "black", name = "黑钛", a = new Color(.42f, .42f, .46f), b = new Color(.1f, .1f, .12f), member = true },
            new Item { id = "blue", name = "蓝钛", a = new Color(.62f, .74f, .92f), b = new Color(.24f, .34f, .56f), member = true },
            new Item { id = "neon", name = "霓虹粉", a = new Color(1f, .36f, .76f), b = new Color(.62f, .2f, .95f), member = true },
            new Item { id = "rainbow", name = "彩虹", a = new Color(1f, .55f, .7f), b = new Color(.45f, .75f, 1f), member = true },
        };

        /// <summary>
        /// ApplyTheme uses only each id here, turning it into a "ps-" class on the phone.
        /// </summary>
        public static readonly Item[] Themes = {
            new Item { id = "default", name = "默认", a = new Color(1f, 1f, 1f, .25f), b = Color.white },
            new Item { id = "light", name = "浅色", a = new Color(1f, 1f, 1f, .9f), b = Color.white },
            new Item { id = "dark", name = "深色", a = new Color(.07f, .07f, .11f, .85f), b = new Color(.92f, .92f, .98f) },
            new Item { id = "neon", name = "霓虹", a = new Color(.05f, .03f, .14f, .85f), b = new Color(.55f, 1f, .98f), member = true },
            new Item { id = "paper", name = "手账", a = new Color(1f, .97f, .9f), b = new Color(1f, .97f, .9f), member = true },
            new Item { id = "jelly", name = "果冻", a = new Color(1f, .78f, .88f, .92f), b = Color.white, member = true },
        };

        /// <summary>
        /// ApplyUi switches on these ids; "color" and any unmatched id take the default branch,
        /// which keeps each tile's captured color.
        /// </summary>
        public static readonly Item[] UiStyles = {
            new Item { id = "color", name = "彩色" },
            new Item { id = "candy", name = "糖果" },
            new Item { id = "glass", name = "玻璃", member = true },
            new Item { id = "dark", name = "暗夜", member = true },
            new Item { id = "line", name = "线条", member = true },
        };

        /// <summary>
        /// ApplyShape turns the id into a corner radius that is a fraction of each tile's width.
        /// </summary>
        public static readonly Item[] Shapes = {
            new Item { id = "round", name = "圆角" },
            new Item { id = "circle", name = "圆形" },
            new Item { id = "square", name = "方块", member = true },
        };

        /// <summary>
        /// Entry 0, "none", is what Get returns when the saved charm is unknown or locked; the
        /// charm's own handling of it is not in this code.
        /// </summary>
        public static readonly Item[] Charms = {
            new Item { id = "none", name = "不挂" },
            new Item { id = "star", name = "星星", a = new Color(1f, .82f, .3f), b = new Color(.96f, .5f, .66f) },
            new Item { id = "heart", name = "爱心", a = new Color(1f, .45f, .6f), b = new Color(1f, .85f, .9f) },
            new Item { id = "paw", name = "猫爪", a = new Color(1f, .78f, .84f), b = new Color(.45f, .62f, .9f) },
            new Item { id = "planet", name = "小行星", a = new Color(.62f, .56f, .98f), b = new Color(1f, .84f, .45f), member = true },
            new Item { id = "moon", name = "月亮", a = new Color(1f, .92f, .58f), b = new Color(.55f, .5f, .86f), member = true },
            new Item { id = "bell", name = "铃铛", a = new Color(1f, .8f, .32f), b = new Color(.9f, .3f, .35f), member = true },
            new Item { id = "bunny", name = "兔兔", a = new Color(1f, 1f, 1f), b = new Color(1f, .6f, .72f), member = true },
            new Item { id = "sakura", name = "樱花", a = new Color(1f, .74f, .82f), b = new Color(1f, .9f, .55f), member = true },
            new Item { id = "rocket", name = "小火箭", a = new Color(.94f, .94f, .98f), b = new Color(.95f, .4f, .4f), member = true },
        };

        /// <summary>
        /// The seven keys below are storage keys. Each is paired with its table in Get/Set, and Set
        /// compares against KCharm to decide whether to kick the charm.
        /// </summary>
        public const string KWall = "phone.wall";
        public const string KCase = "phone.case";
        public const string KFrame = "phone.frame";
        public const string KTheme = "phone.theme";
        public const string KUi = "phone.ui";
        public const string KShape = "phone.shape";
        public const string KCharm = "phone.charm";

        /// <summary>
        /// holder parents the phone body and the side keys, and it hosts the charm and the size
        /// listener.
        /// </summary>
        private readonly VisualElement holder, phone, phoneSide;
        /// <summary>
        /// wallNight is shown only while no static wallpaper is applied.
        /// </summary>
        private readonly VisualElement wallDay, wallNight;
        private readonly VisualElement dock, screen; // 主屏容器：图标槽写这里
        /// <summary>
        /// Side key elements; ApplyFrame gives all of them one color.
        /// </summary>
        private readonly VisualElement[] keys;
        /// <summary>
        /// Public so the owner can reach the charm directly; ApplyAll feeds it the selected Charms
        /// item.
        /// </summary>
        public readonly PhoneCharm Charm;
        /// <summary>
        /// The day wallpaper's inline background as it was at construction, used to restore the
        /// "earth" choice.
        /// </summary>
        private readonly StyleBackground dayDefault;
        // 平铺过的 app 槽：跟主屏的圆角一起变
        private readonly List<(VisualElement el, UiIcon icon, Color c)> tiles = new List<(VisualElement, UiIcon, Color)>();
        /// <summary>
        /// Keyed by wallpaper id and holds null results too, so a missing resource is looked up
        /// only once per instance.
        /// </summary>
        private readonly Dictionary<string, Texture2D> wallCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by pattern name alone, so the pattern's colors are those of the first item that
        /// requested it.
        /// </summary>
        private readonly Dictionary<string, Texture2D> patCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// The elements are assumed to be non-null and already built; tiles are found by the
        /// "phone-app-tile" class only once, here.
        /// </summary>
        public PhoneLook(VisualElement holder, VisualElement phone, VisualElement side,
            VisualElement[] keys, VisualElement wallDay, VisualElement wallNight,
            VisualElement screen, VisualElement dock)
        {
            this.holder = holder; this.phone = phone; this.phoneSide = side; this.keys = keys;
            this.wallDay = wallDay; this.wallNight = wallNight; this.screen = screen; this.dock = dock;
            // Must be read before ApplyAll overwrites the inline background, or the default could
            // not be restored later.
            dayDefault = wallDay.style.backgroundImage;
            // Each tile's current inline background color is stored as the base color that
            // ApplyUi's styles derive from; tiles added after this point are never styled.
            screen.Query<VisualElement>(null, "phone-app-tile").ForEach(t =>
                tiles.Add((t, t.Q<UiIcon>(), t.style.backgroundColor.value)));
            // Created before ApplyAll because ApplyAll calls Charm.Set.
            Charm = new PhoneCharm();
            Charm.AddToClassList("phone-charm");
            Charm.pickingMode = PickingMode.Ignore; // 不挡抽屉按钮
            holder.Add(Charm);                      // holder 是身子和按键共同的父级，相对屏幕不动
            // 形状跟着尺寸走（同 UiUtil.SetRadius）
            holder.RegisterCallback<GeometryChangedEvent>(_ => ApplyShape());
            // Runs last, after the tiles and charm exist, so the stored choices show at once.
            // Shapes may still be skipped here until layout gives the tiles a width.
            ApplyAll();
        }

        /// <summary>
        /// Returns an index into list. Unknown, missing or locked ids all yield 0, and with
        /// duplicate ids the first match wins.
        /// </summary>
        public static int Get(string key, Item[] list)
        {
            // The first entry's id is the default when nothing is stored, so list must be
            // non-empty.
            var id = Persistence.GetString(key, list[0].id);
            for (int i = 0; i < list.Length; i++) if (list[i].id == id) return Member.Locked(list[i].member) ? 0 : i; // 失效回默认
            return 0;
        }

        /// <summary>
        /// Out-of-range indexes are clamped, not rejected: for example i = 7 on Shapes (3 items)
        /// stores "square", and -1 stores "round".
        /// </summary>
        public void Set(string key, Item[] list, int i)
        {
            Persistence.SetString(key, list[Mathf.Clamp(i, 0, list.Length - 1)].id);
            // Redraws every section, not just the one that changed, since each Apply* rereads its
            // own key.
            ApplyAll();
            // Only the charm key triggers the swing; 90 is a smaller kick than Kick's 140.
            if (key == KCharm) Charm.Kick(90f); // 挂上就晃一下给反馈
        }

        public void ApplyAll()
        {
            // Each section is independent, so the order only matters for Charm existing, which the
            // constructor ensures.
            ApplyWall(); ApplyCase(); ApplyFrame(); ApplyTheme(); ApplyUi(); ApplyShape(); Charm.Set(Charms[Get(KCharm, Charms)]);
        }

        /// <summary>
        /// 主屏壁纸纹理；"earth" 返回 null，表示保留场景默认。
        /// 网点/晚霞/星空按尺寸程序生成，其余按 id 从 Resources 读取，读过的都缓存。
        /// </summary>
        public Texture2D WallTexture(Item w)
        {
            // Null tells ApplyWall to restore the scene default and the night layer.
            if (w.id == "earth") return null;
            // The lookup comes before generation, so each procedural wallpaper is built at most
            // once per instance.
            if (wallCache.TryGetValue(w.id, out var t)) return t;
            if (w.id == "dots") t = Halftone(w.a, w.b);
            else if (w.id == "dusk") t = Gradient(w.a, w.b, false);
            else if (w.id == "stars") t = Gradient(w.a, w.b, true);
            else t = Resources.Load<Texture2D>("PhoneWalls/" + w.id);
            // A failed Resources.Load stores null here, and later calls return that cached null,
            // so the wall acts like "earth".
            wallCache[w.id] = t; return t;
        }

        /// <summary>
        /// Reads the saved wallpaper and either shows it as the day background or restores the
        /// original day/night pair.
        /// </summary>
        private void ApplyWall()
        {
            var w = Walls[Get(KWall, Walls)];
            var tex = WallTexture(w);
            // Uses UnityEngine.Object's bool conversion, so a null texture falls to the restore
            // branch.
            if (tex)
            {
                // 静态壁纸只占白天状态
                wallDay.style.backgroundImage = new StyleBackground(tex);
                // Hiding the night layer keeps it from covering the chosen static image.
                wallNight.style.display = DisplayStyle.None;
            }
            else
            {
                // 回原样：白天是场景默认贴图，夜晚是自带的星空
                wallDay.style.backgroundImage = dayDefault;
                wallNight.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// The case's a color and its pattern texture go on the phone body, and b goes on the side
        /// element.
        /// </summary>
        private void ApplyCase()
        {
            var c = Cases[Get(KCase, Cases)];
            phone.style.backgroundColor = c.a;
            // Every case except "midnight" gets the "has-case" class.
            phone.EnableInClassList("has-case", c.id != "midnight"); // 无壳就不留色边
            var pt = PatternTexture(c);
            if (pt)
            {
                phone.style.backgroundImage = new StyleBackground(pt);
                phone.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
                // The 64-pixel pattern is drawn into 44-pixel tiles and repeated in both
                // directions.
                phone.style.backgroundSize = new BackgroundSize(new Length(44, LengthUnit.Pixel), new Length(44, LengthUnit.Pixel));
            }
            else phone.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            phoneSide.style.backgroundColor = c.b; // 切换时连面阴影一起换
        }

        /// <summary>
        /// Sets the border colors and width from the frame, then colors the side keys to match.
        /// </summary>
        private void ApplyFrame()
        {
            var f = Frames[Get(KFrame, Frames)];
            var def = f.id == "default";
            // Rainbow gives each edge its own fixed color instead of the a/b light-and-shade
            // split.
            if (f.id == "rainbow")
            {
                phone.style.borderTopColor = new Color(1f, .55f, .7f);
                phone.style.borderRightColor = new Color(1f, .85f, .4f);
                phone.style.borderBottomColor = new Color(.45f, .85f, .65f);
                phone.style.borderLeftColor = new Color(.5f, .7f, 1f);
            }
            else
            {
                phone.style.borderTopColor = f.a;
                phone.style.borderLeftColor = f.a;
                phone.style.borderRightColor = f.b;
                phone.style.borderBottomColor = f.b;
            }
            // The default frame is thinner, 2.5 against 4 for every other frame.
            var w = def ? 2.5f : 4f;
            phone.style.borderTopWidth = phone.style.borderBottomWidth = phone.style.borderLeftWidth = phone.style.borderRightWidth = w;
            // Non-default keys take the midpoint of the two frame colors; for silver, a = (.96,
            // .97, 1) and b = (.62, .64, .7) give (.79, .805, .85).
            var key = def ? new Color(.23f, .22f, .26f) : Color.Lerp(f.a, f.b, .5f); // 默认四个键一个色
            foreach (var k in keys) k.style.backgroundColor = key;
        }

        private void ApplyTheme()
        {
            var id = Themes[Get(KTheme, Themes)].id;
            // Every theme's class is set each time, so exactly one "ps-" class stays enabled and
            // switching themes removes the previous one.
            foreach (var t in Themes) phone.EnableInClassList("ps-" + t.id, t.id == id);
        }

        /// <summary>
        /// Restyles each captured tile from its stored base color c, then sets or clears the dock
        /// background.
        /// </summary>
        private void ApplyUi()
        {
            var id = UiStyles[Get(KUi, UiStyles)].id;
            foreach (var (el, icon, c) in tiles)
            {
                Color bg, tint, outline; float bw = 1;
                switch (id)
                {
                    case "candy":
                        // For a base of pure red (1, 0, 0), candy gives a background of (1, .55,
                        // .55) and an icon tint of (.65, 0, 0).
                        bg = Color.Lerp(c, Color.white, .55f); tint = Color.Lerp(c, Color.black, .35f); outline = new Color(1, 1, 1, .6f); break;
                    case "glass":
                        bg = new Color(1, 1, 1, .22f); tint = Color.white; outline = new Color(1, 1, 1, .55f); break;
                    case "dark":
                        bg = new Color(.08f, .08f, .12f, .88f); tint = Color.Lerp(c, Color.white, .25f); outline = new Color(1, 1, 1, .12f); break;
                    case "line":
                        // Line is the only style with a 2-pixel outline; all the others use 1.
                        bg = new Color(0, 0, 0, .05f); tint = Color.white; outline = new Color(1, 1, 1, .9f); bw = 2f; break;
                    default:
                        bg = c; tint = Color.white; outline = new Color(1, 1, 1, .28f); break;
                }
                el.style.backgroundColor = bg;
                el.style.borderTopColor = el.style.borderBottomColor = el.style.borderLeftColor = el.style.borderRightColor = outline;
                el.style.borderTopWidth = el.style.borderBottomWidth = el.style.borderLeftWidth = el.style.borderRightWidth = bw;
                // A tile without a UiIcon child still gets its background and border.
                if (icon != null) icon.Tint = tint;
            }
            // 底栏跟着图标风格换底色
            if (id == "dark") dock.style.backgroundColor = new Color(.05f, .05f, .1f, .55f);
            else if (id == "candy") dock.style.backgroundColor = new Color(1, 1, 1, .45f);
            else dock.style.backgroundColor = StyleKeyword.Null;
        }

        /// <summary>
        /// Also runs on every holder geometry change, because tile widths are only known after
        /// layout.
        /// </summary>
        private void ApplyShape()
        {
            var id = Shapes[Get(KShape, Shapes)].id;
            foreach (var (el, _, _) in tiles)
            {
                var w = el.resolvedStyle.width;
                // resolvedStyle.width is NaN before layout, and such tiles are left for the next
                // geometry event.
                if (float.IsNaN(w) || w <= 0) continue;
                // For a 50-pixel tile, circle gives 25, square gives 6 and round (the fallback for
                // any other id) gives 14.
                var r = id == "circle" ? w / 2f : (id == "square" ? w * .12f : w * .28f);
                el.style.borderTopLeftRadius = el.style.borderTopRightRadius = el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = r;
            }
        }

        /// <summary>
        /// Passes the per-frame update to the charm; the caller is expected to call it.
        /// </summary>
        public void Tick() { Charm.Tick(); }
        /// <summary>
        /// Uses a stronger kick than the 90 used when a charm is chosen in Set.
        /// </summary>
        public void Kick() { Charm.Kick(140f); } // 抽屉每次合上都给公仔一道存在感

        // ---------------- 图样图贴图 ----------------
        // 覆盖在单色壳上，按图样名程序生成并缓存

        public Texture2D PatternTexture(Item c)
        {
            // Builds and caches a 64×64 repeating texture for a case pattern, filled with the
            // case's a color. Only the pattern's own accent is drawn on top; b is never read here.
            const int S = 64;
            // A plain case has no pattern, and ApplyCase then clears the body image.
            if (string.IsNullOrEmpty(c.pat)) return null;
            if (patCache.TryGetValue(c.pat, out var t)) return t;
            t = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "Case_" + c.pat,
            };
            var px = new Color[S * S];
            // Seeded from the pattern name; only the glitter branch below draws from it.
            var rnd = new System.Random(c.pat.GetHashCode());
            var fill = c.a;
            for (int i = 0; i < px.Length; i++) px[i] = fill;
            Func<float, float, float, float, float> dist = (x, y, cx, cy) =>
                Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // d is the blend weight from the fill toward tint. It stays 0 for any pattern
                    // with no case here, including glitter, which is handled after the loop.
                    float d = 0; Color tint = Color.white;
                    switch (c.pat)
                    {
                        case "dots":
                            // Two soft dots of radius about 7 at (16,16) and (48,48): a pixel 6.5
                            // away gets d = .5, and anything 7 or more away is untouched.
                            d = Mathf.Clamp01(7f - Mathf.Min(dist(x, y, 16f, 16f), dist(x, y, 48f, 48f)));
                            break;
                        case "checker":
                            // 16-pixel checker cells: at (20, 5) the sum is 1 + 0 = 1, which is
                            // odd, so that pixel stays fill; at (20, 20) the sum is 2, so d = .75.
                            d = ((x / 16 + y / 16) % 2 == 0) ? .75f : 0f;
                            break;
                        case "stripes":
                            // Diagonal bands: along each x + y diagonal, 10 of every 24 steps are
                            // drawn at 80% toward white.
                            d = (((x + y) % 24) < 10) ? .8f : 0f;
                            break;
                        case "stars":
                            tint = new Color(1f, .86f, .4f);
                            // Two stars of radius 9 and 6; taking the max keeps the stronger
                            // coverage where they come close.
                            d = Mathf.Max(Star(x, y, 18f, 18f, 9f), Star(x, y, 48f, 46f, 6f));
                            break;
                        case "hearts":
                            tint = new Color(.95f, .35f, .5f);
                            d = Mathf.Max(Heart(x, y, 18f, 20f, 9f), Heart(x, y, 48f, 50f, 7f));
                            break;
                        case "cow":
                            tint = new Color(.12f, .11f, .12f);
                            // Four soft spots are added together, so overlaps can exceed 1; the
                            // next line clamps the sum.
                            d = Mathf.Clamp01(12f - dist(x, y, 18f, 22f)) + Mathf.Clamp01(8f - dist(x, y, 26f, 14f))
                              + Mathf.Clamp01(9f - dist(x, y, 48f, 46f)) + Mathf.Clamp01(6f - dist(x, y, 54f, 40f));
                            d = Mathf.Clamp01(d);
                            break;
                        case "berry":
                            tint = new Color(1f, .93f, .6f);
                            for (int s = 0; s < 6; s++)
                            {
                                // Six fixed seed centers, for example s = 0 gives (9, 13) and s =
                                // 2 gives (55, 23).
                                var cx = (s * 23 + 9) % S; var cy = (s * 37 + 13) % S;
                                // The distance is multiplied by about 1.166, the length of (1,
                                // .6), so a seed is fully drawn within about 1.2 pixels and fades
                                // out by about 2.06.
                                d = Mathf.Max(d, Mathf.Clamp01(2.4f - dist(x, y, cx, cy) * new Vector2(1, .6f).magnitude));
                            }
                            break;
                    }
                    // Pixels with d = 0 keep the fill already written.
                    if (d > 0) px[y * S + x] = Color.Lerp(fill, tint, d);
                }
            // Glitter draws 70 random pixels 50–100% toward white; a repeated position simply
            // overwrites the earlier one.
            if (c.pat == "glitter")
                for (int s = 0; s < 70; s++)
                {
                    int x = rnd.Next(S), y = rnd.Next(S);
                    float b = .5f + (float)rnd.NextDouble() * .5f;
                    px[y * S + x] = Color.Lerp(fill, Color.white, b);
                }
            // Apply uploads the pixel array; without it the texture would not show the new pixels.
            t.SetPixels(px); t.Apply();
            patCache[c.pat] = t;
            return t;
        }
        /// <summary>
        /// Returns star coverage from 0 to 1: the edge radius swings between .45r and r in five
        /// lobes around the center, and everything farther than r is 0.
        /// </summary>
        private static float Star(float x, float y, float cx, float cy, float r)
        {
            float dx = x - cx, dy = y - cy, d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d > r) return 0;
            // Multiplying the shifted angle by 5 makes the cosine peak five times per turn, one
            // peak per point.
            float ang = (Mathf.Atan2(dy, dx) + Mathf.PI / 2f) * 5f;
            float wave = Mathf.Cos(ang) * .5f + .5f;
            // Cubing the wave narrows the points so most directions stay near the inner .45r
            // radius.
            var edge = Mathf.Lerp(r * .45f, r, Mathf.Pow(wave, 3f));
            // The + .5 gives a one-pixel soft edge instead of a hard cutoff.
            return Mathf.Clamp01(edge - d + .5f);
        }
        /// <summary>
        /// Hard-edged heart test: returns 1 inside the implicit heart curve and 0 outside, with no
        /// anti-aliasing.
        /// </summary>
        private static float Heart(float x, float y, float cx, float cy, float r)
        {
            // Normalizes by r, stretches y by 1.1 and shifts it by .25 to place the shape around
            // (cx, cy).
            var nx = (x - cx) / r; var ny = (y - cy) / r * 1.1f + .25f;
            var v = nx * nx + ny * ny - 1f; v = v * v * v - nx * nx * ny * ny * ny; // 心形曲线
            return v <= 0 ? 1f : 0;
        }

        /// <summary>网点墙纸：点由下往上从大变小，底色做上下渐变</summary>
        private static Texture2D Halftone(Color top, Color bottom)
        {
            // Fixed 270×585 canvas with 13-pixel dot cells, independent of the real screen size.
            const int W = 270, H = 585, step = 13;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "WallDots" };
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                // f runs from 0 at row 0, the bottom row in Unity's pixel order, to just under 1
                // at the top, so bottom gets the bottom color.
                float f = (float)y / H;
                var bg = Color.Lerp(bottom, top, f);
                var dotCol = Color.Lerp(bg, Color.white, .45f);
                for (int x = 0; x < W; x++)
                {
                    // Odd cell rows shift by half a cell (6.5 pixels), which staggers the dots.
                    int ty = y / step; float ox = ty % 2 * step * .5f;
                    // Finds the center of the cell containing x in the shifted grid, then shifts
                    // back; with ox = 0 and x = 0, cx = 6.5.
                    float cx = Mathf.Floor((x + ox) / step) * step + step * .5f - ox;
                    float cy = ty * step + step * .5f;
                    // Dots shrink from radius 4.94 at the bottom to 1 at the top. At (0, 0), d ≈
                    // 9.19 from (6.5, 6.5), so the weight clamps to 0 and the pixel is background.
                    float radius = Mathf.Lerp(4.94f, 1f, f);
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    px[y * W + x] = Color.Lerp(bg, dotCol, Mathf.Clamp01(radius - d + .5f));
                }
            }
            t.SetPixels32(px); t.Apply();
            return t;
        }

        /// <summary>晚霞/星空壁纸：按固定尺寸生成渐变，星空再撒星点，晚霞再加一团暖光</summary>
        private static Texture2D Gradient(Color top, Color bottom, bool stars)
        {
            // Same fixed canvas as Halftone; rows are filled first, then stars or the glow are
            // written over them.
            const int W = 270, H = 585;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = stars ? "WallStars" : "WallDusk" };
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                float f = (float)y / H; Color c;
                if (stars)
                {
                    // Both branches ease the same way; they differ only in which color sits at row
                    // 0.
                    float sf = Mathf.SmoothStep(0f, 1f, f);
                    c = Color.Lerp(bottom, top, sf);
                }
                else
                {
                    float sf = Mathf.SmoothStep(0f, 1f, f);
                    // Dusk puts top at row 0 and bottom at the last row, the reverse of the stars
                    // branch.
                    c = Color.Lerp(top, bottom, sf);
                }
                for (int x = 0; x < W; x++) px[y * W + x] = c;
            }
            // Fixed seed, so the star field is the same every time it is generated.
            var rnd = new System.Random(11);
            if (stars)
            {
                for (int i = 0; i < 220; i++)
                {
                    int x = rnd.Next(W), y = rnd.Next(H);
                    float b = .45f + (float)rnd.NextDouble() * .55f;
                    // Star brightness ranges from .45 to 1, with blue raised by .1 and capped at
                    // 1.
                    px[y * W + x] = new Color(b, b, Mathf.Min(1f, b + .1f));
                    // About 12% of stars get a dimmer glow on the four neighbouring indexes; only
                    // the array bounds are checked.
                    if (rnd.NextDouble() < .12)
                        foreach (var o in new[] { 1, -1, W, -W })
                        {
                            int j = y * W + x + o;
                            if (j < 0 || j >= px.Length) continue;
                            px[j] = new Color(b * .6f, b * .6f, b * .75f);
                        }
                }
            }
            else
            {
                // 暖光晕，中心偏右
                var cx = W * .62f; var cy = H * .28f;
                // Every pixel is blended toward a warm color centered at (167.4, 163.8).
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // The distance is normalized by .55W = 148.5 pixels, so the glow fades to
                        // nothing at that radius.
                        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / (W * .55f);
                        // Squaring gives a soft falloff: at 74.25 pixels d = .5, a = .25, and the
                        // blend is 20%; at the center it reaches 80%.
                        float a = Mathf.Clamp01(1f - d); a *= a;
                        px[y * W + x] = Color.Lerp(px[y * W + x], new Color(1f, .92f, .72f), a * .8f);
                    }
            }
            // Uploads the finished pixels; the result is cached by WallTexture under the wallpaper
            // id.
            t.SetPixels32(px); t.Apply();
            return t;
        }
    }
}
