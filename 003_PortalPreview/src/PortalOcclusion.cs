/*
 * Copies the main game camera's ambient occlusion onto a given portal camera, covering an
 * AmplifyOcclusionEffect component and the ambient-occlusion model of a post-processing v1
 * profile. Match adds each component to the portal camera when the main camera has it active,
 * copies its settings, and disables the portal's copy otherwise. An exception in Match sets a
 * static flag, after which every later Match returns at once, and the failing camera's copies are
 * switched off through Disable. Release frees the profile that a portal camera's
 * PostProcessingBehaviour holds, and Describe reports the main camera's settings as one line of
 * text.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace PortalPreview
{
    /// <summary>Mirrors supported world image-effects onto non-recursive portal cameras.</summary>
    internal static class PortalOcclusion
    {
        /// <summary>
        /// Every public instance field of the effect, gathered once; Match copies each of them from
        /// the main camera's effect, so the copy takes the main camera's settings.
        /// </summary>
        private static readonly FieldInfo[] AmplifyFields = typeof(AmplifyOcclusionEffect)
            .GetFields(BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Looked up by reflection and may be null, which Match checks before invoking it.
        /// </summary>
        private static readonly MethodInfo AmplifyUpdate = typeof(AmplifyOcclusionEffect)
            .GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// When false, Match treats the main camera as absent, so any copies already on the portal
        /// camera end up disabled.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Set on the first exception in Match; nothing in this class clears it, so the copying
        /// stays off for every camera from then on.
        /// </summary>
        private static bool _failed;

        internal static void Match(Camera camera)
        {
            if (_failed) return;
            try
            {
                Camera main = Enabled ? Utils.GetMainCamera() : null;
                AmplifyOcclusionEffect mainEffect = main != null ? main.GetComponent<AmplifyOcclusionEffect>() : null;
                AmplifyOcclusionEffect copy = camera.GetComponent<AmplifyOcclusionEffect>();
                if (mainEffect != null && mainEffect.isActiveAndEnabled)
                {
                    // Remembers whether the component was added on this call, because the Update
                    // calls below run only for a newly added copy.
                    bool created = copy == null;
                    if (created) copy = camera.gameObject.AddComponent<AmplifyOcclusionEffect>();
                    foreach (FieldInfo field in AmplifyFields) field.SetValue(copy, field.GetValue(mainEffect));
                    // The temporal filter is forced off on the portal copy, whatever the main
                    // camera's field copy set it to.
                    copy.FilterEnabled = false;
                    copy.enabled = true;
                    if (created && AmplifyUpdate != null)
                    {
                        AmplifyUpdate.Invoke(copy, null);
                        AmplifyUpdate.Invoke(copy, null);
                    }
                }
                else if (copy != null) copy.enabled = false;

                PostProcessingProfile source = main != null
                    ? main.GetComponent<PostProcessingBehaviour>()?.profile
                    : null;
                PostProcessingBehaviour ppCopy = camera.GetComponent<PostProcessingBehaviour>();
                // The AO model is copied only while the main profile's AO is enabled and the main
                // camera's behaviour is active and enabled.
                if (source != null && source.ambientOcclusion.enabled
                    && main.GetComponent<PostProcessingBehaviour>().isActiveAndEnabled)
                {
                    if (ppCopy == null)
                    {
                        ppCopy = camera.gameObject.AddComponent<PostProcessingBehaviour>();
                        // A separate profile per portal camera, so changing its AO never touches
                        // the main camera's profile. HideAndDontSave means Unity will not unload
                        // it, so Release must destroy it.
                        ppCopy.profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
                        ppCopy.profile.hideFlags = HideFlags.HideAndDontSave;
                    }
                    // Only the ambient-occlusion model is carried over into the portal camera's
                    // own profile.
                    ppCopy.profile.ambientOcclusion.settings = source.ambientOcclusion.settings;
                    ppCopy.profile.ambientOcclusion.enabled = true;
                    ppCopy.enabled = true;
                }
                else if (ppCopy != null) ppCopy.enabled = false;
            }
            catch (Exception exception)
            {
                _failed = true;
                PortalPreviewPlugin.Log.LogError("[portal preview] Ambient occlusion for portal views is unavailable: " + exception);
                // Turns off whatever the failed call may have half set up, so that this camera
                // does not keep rendering it.
                Disable(camera);
            }
        }

        /// <summary>
        /// Disables both effects without removing them or their profile; Release is the separate
        /// step that frees the profile.
        /// </summary>
        internal static void Disable(Camera camera)
        {
            AmplifyOcclusionEffect amplify = camera.GetComponent<AmplifyOcclusionEffect>();
            if (amplify != null) amplify.enabled = false;
            PostProcessingBehaviour post = camera.GetComponent<PostProcessingBehaviour>();
            if (post != null) post.enabled = false;
        }

        internal static void Release(Camera camera)
        {
            // Accepts a null camera and does nothing in that case; the components themselves are
            // left on the camera.
            PostProcessingBehaviour behaviour = camera != null ? camera.GetComponent<PostProcessingBehaviour>() : null;
            if (behaviour != null && behaviour.profile != null) UnityEngine.Object.Destroy(behaviour.profile);
        }

        internal static string Describe()
        {
            // Reads only the main camera, which makes it useful for comparing against what Match
            // copied onto a portal camera.
            Camera camera = Utils.GetMainCamera();
            if (camera == null) return "no game camera";
            AmplifyOcclusionEffect amplify = camera.GetComponent<AmplifyOcclusionEffect>();
            PostProcessingProfile post = camera.GetComponent<PostProcessingBehaviour>()?.profile;
            string result = amplify == null
                ? "no AmplifyOcclusion"
                : "AmplifyOcclusion " + (amplify.isActiveAndEnabled ? "on" : "off")
                  + ": apply " + amplify.ApplyMethod
                  + ", samples " + amplify.SampleCount
                  + ", intensity " + amplify.Intensity.ToString("F2")
                  + ", radius " + amplify.Radius.ToString("F2")
                  + ", power " + amplify.PowerExponent.ToString("F2")
                  + ", downsample " + amplify.Downsample
                  + ", blur " + amplify.BlurEnabled
                  + ", temporal filter " + amplify.FilterEnabled;
            if (post != null)
            {
                var settings = post.ambientOcclusion.settings;
                result += "; PPv1 AO " + (post.ambientOcclusion.enabled ? "on" : "off")
                  + ": intensity " + settings.intensity.ToString("F2")
                  + ", radius " + settings.radius.ToString("F2")
                  + ", samples " + settings.sampleCount
                  + ", downsampling " + settings.downsampling
                  + ", ambient only " + settings.ambientOnly;
            }
            return result;
        }
    }
}
