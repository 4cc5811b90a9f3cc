/*
 * Checks that a portal snapshot leaves placement ghosts out while keeping ordinary geometry and
 * lights. It builds test objects, captures a snapshot around them, and reports each expectation
 * through the caller's require callback. Everything it creates is destroyed afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview;

internal static class CaptureFilterChecks
{
    internal static void Verify(int layer, Action<bool, string> require)
    {
        // NameToLayer gives -1 when no layer has that name. require only reports this, and the
        // checks still go on.
        int ghostLayer = LayerMask.NameToLayer("ghost");
        require(ghostLayer >= 0, "Valheim's placement-ghost layer is available");
        // Collects every mesh, material and object made below, so the finally block destroys them
        // even if the capture or a check throws.
        var owned = new List<UnityEngine.Object>();
        try
        {
            Vector3 center = new Vector3(0f, 14000f, 0f);
            var mesh = new Mesh();
            owned.Add(mesh);
            mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            var material = new Material(PortalProjection.FindShader("Standard"));
            owned.Add(material);
            // All three test renderers share one triangle mesh and one material, so only layer and
            // position tell them apart.
            Func<string, Vector3, int, Renderer> make = (name, position, sourceLayer) =>
            {
                var ob = new GameObject(name);
                owned.Add(ob);
                ob.layer = sourceLayer;
                ob.transform.position = position;
                var filter = ob.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var renderer = ob.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                return renderer;
            };
            // The near ghost is 2 units from the center and the far ghost 50 units away, well past
            // the 8 passed to Capture.
            var ordinary = make("Capture filter ordinary piece", center, 0);
            var nearGhost = make("Capture filter nearby ghost", center + Vector3.right * 2f,
                ghostLayer);
            var farGhost = make("Capture filter distant ghost", center + Vector3.forward * 50f,
                ghostLayer);
            // The two lights have the same type and range, so the ghost layer is the only thing
            // separating them.
            var ordinaryLight = ordinary.gameObject.AddComponent<Light>();
            ordinaryLight.type = LightType.Point;
            ordinaryLight.range = 5f;
            var ghostLight = nearGhost.gameObject.AddComponent<Light>();
            ghostLight.type = LightType.Point;
            ghostLight.range = 5f;
            using (var snapshot = PortalSnapshot.Capture(center, Quaternion.identity, 8f, layer,
                new[] { ordinary, nearGhost, farGhost }, new[] { ordinaryLight, ghostLight }, null))
            {
                // Only the ordinary piece is expected, so a count of 2 would mean the near ghost
                // was frozen in.
                require(snapshot.MeshCount == 1,
                    "placement ghost does not become frozen scene geometry");
                require(snapshot.LightCount == 1,
                    "placement ghost light is excluded while ordinary light is kept");
                // Reads the snapshot's private set of hidden renderers by reflection.
                var hidden = (HashSet<Renderer>)AccessTools.Field(typeof(PortalSnapshot),
                    "_backdropExcludedSources").GetValue(snapshot);
                require(hidden.Contains(nearGhost) && hidden.Contains(farGhost),
                    "near and beyond-radius placement ghosts are both hidden from the panorama");
                require(!nearGhost.forceRenderingOff && !farGhost.forceRenderingOff
                        && ghostLight.enabled && ordinaryLight.enabled,
                    "capture restores the live ghost renderers and lights");
                require(!snapshot.ShouldExcludeCaptureSource(ordinary.transform),
                    "ordinary world geometry remains eligible");
                // With no players present, this loop runs zero times and checks nothing.
                foreach (Player player in Player.GetAllPlayers())
                {
                    require(snapshot.ShouldExcludeCaptureSource(player.transform),
                        "every player's root is excluded independently of capture distance");
                    foreach (Light playerLight in player.GetComponentsInChildren<Light>(true))
                        require(snapshot.ShouldExcludeCaptureSource(playerLight.transform),
                            "players' attached lights are excluded");
                }
            }
        }
        finally
        {
            // Unity's == reports already-destroyed objects as null, so those are skipped.
            foreach (var ob in owned)
                if (ob != null) UnityEngine.Object.Destroy(ob);
        }
    }
}
