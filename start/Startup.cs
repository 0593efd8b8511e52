// The player's startup, as the Unity player does it for the client's assemblies.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peltedex.Player
{
    /// <summary>
    /// Installs the player loop on the calling thread and gathers every static method marked
    /// [RuntimeInitializeOnLoadMethod] from the client assemblies reachable by reference. It then
    /// calls them in three phases: SubsystemRegistration and BeforeSceneLoad before the build's
    /// scenes are registered and loaded, and AfterSceneLoad after the pending scene loads have run.
    /// Methods of any other load type are collected but not called here. An exception thrown inside
    /// one method is logged, and the remaining methods still run.
    /// </summary>
    public static class Startup
    {
        /// <summary>
        /// Makes the calling thread the main thread, calls the [RuntimeInitializeOnLoadMethod] methods by load type
        /// around the load of the first scene of the build, 00_Boot, or of the scene named (-scene NAME). Frames are
        /// the caller's to run.
        /// </summary>
        public static void Run(string scene = null)
        {
            PlayerLoop.Install();
            List<(MethodInfo Method, RuntimeInitializeLoadType LoadType)> startup = StartupMethods();
            Call(startup, RuntimeInitializeLoadType.SubsystemRegistration);
            Call(startup, RuntimeInitializeLoadType.BeforeSceneLoad);
            // The scenes are registered only after the BeforeSceneLoad methods run, and before
            // LoadScene(0), which relies on Boot being the first scene added.
            Scenes.AddToBuild();
            if (scene == null)
            {
                SceneManager.LoadScene(0);
            }
            else
            {
                SceneManager.LoadScene(scene);
            }
            // The AfterSceneLoad methods run only after this call processes the pending load, so
            // they see the first scene's objects.
            PlayerLoop.LoadPendingScenes();
            Call(startup, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>The startup methods of the client's assemblies (Peltedex.Client.*), found through the player's references.</summary>
        static List<(MethodInfo, RuntimeInitializeLoadType)> StartupMethods()
        {
            List<(MethodInfo, RuntimeInitializeLoadType)> found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            HashSet<string> seen = new HashSet<string>();
            Queue<Assembly> pending = new Queue<Assembly>();
            pending.Enqueue(typeof(Startup).Assembly);
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Dequeue();
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    // Only references named Peltedex.Client.* are followed, transitively, and seen
                    // loads and scans each one once even when several assemblies reference it.
                    if (reference.Name.StartsWith("Peltedex.Client.") && seen.Add(reference.Name))
                    {
                        pending.Enqueue(Assembly.Load(reference));
                    }
                }
                // The starting assembly only supplies references: its own types are not scanned.
                if (assembly == typeof(Startup).Assembly)
                {
                    continue;
                }
                foreach (System.Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null)
                        {
                            found.Add((method, attribute.loadType));
                        }
                    }
                }
            }
            return found;
        }

        static void Call(List<(MethodInfo Method, RuntimeInitializeLoadType LoadType)> startup, RuntimeInitializeLoadType loadType)
        {
            // Within a phase, methods run in discovery order: breadth-first over the references,
            // then by type and method order.
            foreach ((MethodInfo method, RuntimeInitializeLoadType type) in startup)
            {
                if (type != loadType)
                {
                    continue;
                }
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException error)
                {
                    // The error is unwrapped so the log shows the startup method's own exception
                    // rather than the reflection wrapper.
                    Debug.LogException(error.InnerException ?? error);
                }
            }
        }
    }
}
