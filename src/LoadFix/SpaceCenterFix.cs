using System.IO;
using UnityEngine;

namespace LoadFix
{
    // ---------------------------------------------------------------
    // Space Center scene prewarm
    //   Each time the Space Center scene starts, the saves directory is
    //   read on background threads so the OS page cache is warm when
    //   the game accesses it.
    // ---------------------------------------------------------------
    [KSPAddon(KSPAddon.Startup.SpaceCentre, once: false)]
    internal class ScenePrewarmer : MonoBehaviour
    {
        /// <summary>
        /// With once: false this runs on every Space Center entry. It returns at once because the
        /// reads happen on the thread pool.
        /// </summary>
        void Start()
        {
            string savesDir = Path.Combine(KSPUtil.ApplicationRootPath, "saves");

            LoadFixAddon.PrewarmDirectories(savesDir);
            LoadFixAddon.Log("SpaceCenter scene prewarm started (saves dir).");
        }
    }
}
