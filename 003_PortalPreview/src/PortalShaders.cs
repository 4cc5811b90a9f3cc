using System.IO;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Platform shader assets, shipped as an embedded AssetBundle; Linux has its own bundle.
    /// </summary>
    internal static class PortalShaders
    {
        private static bool _loaded;
        private static AssetBundle _bundle;
        private static Shader _water, _waterMask, _waterDistance;
        private static Shader _backdrop, _backdropDistance;

        /// <summary>Inverse-projects depth into a world position.</summary>
        internal static Shader Reconstruct { get; private set; }

        /// <summary>Camera depth to linear portal distance.</summary>
        internal static Shader DepthToDistance { get; private set; }

        /// <summary>Ground smoke surface shader.</summary>
        internal static Shader Smoke { get; private set; }

        internal static Shader Water { get { Load(); return _water; } }
        internal static Shader WaterMask { get { Load(); return _waterMask; } }
        /// <summary>Linear distance through water coverage to the replacement surface.</summary>
        internal static Shader WaterDistance { get { Load(); return _waterDistance; } }
        /// <summary>Backdrop shader, or null when unsupported.</summary>
        internal static Shader Backdrop
        {
            get
            {
                Load();
                return _backdrop != null && _backdrop.isSupported ? _backdrop : null;
            }
        }

        /// <summary>Linear distance to the backdrop, or null when unsupported.</summary>
        internal static Shader BackdropDistance
        {
            get
            {
                Load();
                return _backdropDistance != null && _backdropDistance.isSupported ? _backdropDistance : null;
            }
        }

        /// <summary>Is reconstruction available on this GPU?</summary>
        internal static bool Available
        {
            get
            {
                Load();
                return Reconstruct != null && Reconstruct.isSupported
                    && DepthToDistance != null && DepthToDistance.isSupported;
            }
        }

        /// <summary>Is the smoke surface available on this GPU?</summary>
        internal static bool SmokeAvailable
        {
            get { Load(); return Smoke != null && Smoke.isSupported; }
        }

        private static void Load()
        {
            // Set before loading so a failed load is never retried; every getter then returns
            // null.
            if (_loaded) return;
            _loaded = true;

            // AssetBundles derive their graphics API from the target, so the two platforms ship
            // separate bundles rather than two platform sections in one.
            string resource = Application.platform == RuntimePlatform.LinuxPlayer
                ? "PortalPreview.portal-linux.bundle" : "PortalPreview.portal.bundle";
            // LoadFromMemory copies the data, so the stream can close.
            using (Stream stream = typeof(PortalShaders).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    PortalPreviewPlugin.Log.LogError($"[portal preview] No portal shader bundle for {Application.platform} is embedded; using portal cameras.");
                    return;
                }
                byte[] data = new byte[stream.Length];
                int filled = 0;
                while (filled < data.Length) filled += stream.Read(data, filled, data.Length - filled);
                _bundle = AssetBundle.LoadFromMemory(data);
            }
            if (_bundle == null)
            {
                PortalPreviewPlugin.Log.LogError($"[portal preview] The portal shader bundle could not be loaded ({Application.platform}, {SystemInfo.graphicsDeviceType}); using portal cameras.");
                return;
            }
            foreach (Shader shader in _bundle.LoadAllAssets<Shader>())
            {
                // Matched by exact name; unknown shaders in the bundle are ignored.
                if (shader.name == "PortalPreview/PortalReconstruct") Reconstruct = shader;
                else if (shader.name == "Hidden/PortalPreview/PortalDepthToDistance") DepthToDistance = shader;
                else if (shader.name == "PortalPreview/PortalSmoke") Smoke = shader;
                else if (shader.name == "PortalPreview/FrozenWater") _water = shader;
                else if (shader.name == "PortalPreview/WaterMask") _waterMask = shader;
                else if (shader.name == "Hidden/PortalPreview/WaterDistance") _waterDistance = shader;
                else if (shader.name == "PortalPreview/Backdrop") _backdrop = shader;
                else if (shader.name == "Hidden/PortalPreview/BackdropDistance") _backdropDistance = shader;
            }
            // Reconstruction needs both shaders; either missing means falling back to portal
            // cameras.
            if (Reconstruct == null || !Reconstruct.isSupported || DepthToDistance == null || !DepthToDistance.isSupported)
            {
                PortalPreviewPlugin.Log.LogError("[portal preview] Portal shaders are missing or unsupported on this GPU; using portal cameras.");
            }
        }
    }
}
