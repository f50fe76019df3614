/*
 * Turns photo requests into JPG files. OnRequested passes the request to an IPhotoPoser when one
 * accepts it; otherwise it shoots at once from the main camera's pose. OnShoot renders a private,
 * disabled camera into a temporary RenderTexture, copies that into a Texture2D, then encodes and
 * writes it. Its finally block restores the active RenderTexture and destroys both temporaries.
 */
using System.IO;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>
    /// 照相馆：她发照片时（PhotoRequested）先请 IPhotoPoser 摆个姿势，摆不了就直接拍眼前的画面；
    /// 快门（PhotoShoot）按给的机位渲一张，存成 JPG 到 path——消息面板和物品记录从那儿读。
    /// </summary>
    public sealed class PhotoTaker : MonoBehaviour
    {
        /// <summary>
        /// Used for the RenderTexture, the Texture2D and the read-back rectangle alike.
        /// </summary>
        [Tooltip("照片尺寸（像素）")]
        public Vector2Int size = new Vector2Int(1280, 720);
        [Tooltip("JPG 质量 1–100")]
        public int quality = 88;

        Camera cam;

        void OnEnable()
        {
            Events.Subscribe<PhotoRequested>(OnRequested);
            Events.Subscribe<PhotoShoot>(OnShoot);
        }

        void OnDisable()
        {
            Events.Unsubscribe<PhotoRequested>(OnRequested);
            Events.Unsubscribe<PhotoShoot>(OnShoot);
        }

        void OnDestroy()
        {
            if (cam) Destroy(cam.gameObject);
        }

        void OnRequested(PhotoRequested e)
        {
            var poser = Services.Get<IPhotoPoser>();
            if (poser != null && poser.Pose(e.path)) return;   // 她摆好会自己按快门（PhotoShoot）
            // No pose: the plain view of the player's camera.
            var main = Camera.main;
            // Without a main camera the shot is taken from the origin, unrotated, at 50 degrees.
            OnShoot(new PhotoShoot
            {
                path = e.path,
                position = main ? main.transform.position : Vector3.zero,
                rotation = main ? main.transform.rotation : Quaternion.identity,
                fov = main ? main.fieldOfView : 50f,
            });
        }

        void OnShoot(PhotoShoot e)
        {
            // Without a path there is nowhere to save, so nothing is rendered.
            if (string.IsNullOrEmpty(e.path)) return;
            if (!cam)
            {
                // A camera of its own, off until the shutter: it renders only on demand.
                var go = new GameObject("[PhotoCamera]");
                go.transform.SetParent(transform, false);
                cam = go.AddComponent<Camera>();
                // Render() still draws a disabled camera, so this camera draws only when a shot is
                // taken.
                cam.enabled = false;
            }
            var main = Camera.main;
            // With no main camera, the clip planes from an earlier shot, or the defaults, stay in
            // place.
            if (main) { cam.nearClipPlane = main.nearClipPlane; cam.farClipPlane = main.farClipPlane; }
            cam.transform.SetPositionAndRotation(e.position, e.rotation);
            // A field of view of 1 or less counts as unset.
            cam.fieldOfView = e.fov > 1f ? e.fov : 50f;

            var rt = new RenderTexture(size.x, size.y, 24) { name = "Photo" };
            var tex = new Texture2D(size.x, size.y, TextureFormat.RGB24, false);
            var before = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from the active RenderTexture, hence the switch.
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, size.x, size.y), 0, 0);
                tex.Apply();
                string dir = Path.GetDirectoryName(e.path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(e.path, tex.EncodeToJPG(quality));
            }
            catch (IOException ex) { Debug.LogWarning("[Photo] 存不下照片：" + ex.Message); }
            finally
            {
                // Runs whether saving worked or failed, so the old target comes back and neither
                // texture is left behind.
                RenderTexture.active = before;
                cam.targetTexture = null;
                Destroy(rt);
                Destroy(tex);
            }
        }
    }
}
