// Stand-in only: the calls by which the Game (playing the engine) drives simulated time.
namespace UnityEngine
{
    public static class HostLoop
    {
        /// <summary>Starts a frame dt seconds after the last one.</summary>
        public static void Advance(float dt)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.time += dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
        }

        /// <summary>Counts one fixed step of the physics clock.</summary>
        public static void FixedStep() => Time.fixedTime += Time.fixedDeltaTime;

        /// <summary>Ends a frame: objects whose delayed Destroy is due go.</summary>
        public static void EndFrame() => Object.DestroyDue();

        /// <summary>Transforms of inactive objects (FindObjectsOfType leaves them out).</summary>
        public static System.Collections.Generic.IEnumerable<Transform> Inactive() =>
            System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Transform>(Object.Live), t => !t.gameObject.activeInHierarchy);
    }
}
