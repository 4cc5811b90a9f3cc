/*
 * Adds to PortalSnapshot a nested enum with three options: Scene, BackdropOnly, Nothing.
 */
using System;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        internal enum RenderContent { Scene, BackdropOnly, Nothing }
    }
}
