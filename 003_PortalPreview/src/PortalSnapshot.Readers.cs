/*
 * Lets a single-argument reader method reach the static block and environment readers by passing
 * along the archive stored in the instance, which must be set before use.
 */
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot
    {
        private sealed class ArchiveReaders
        {
            public PortalArchive archive;

            internal MaterialPropertyBlock ReadBlock(BinaryReader input)
            {
                return PortalSnapshot.ReadBlock(input, archive);
            }

            internal PortalEnvironment ReadEnvironment(BinaryReader input)
            {
                return PortalSnapshot.ReadEnvironment(input, archive);
            }
        }
    }
}
