// Stand-in for the Unity engine (UnityEngine.dll): scene loading. Scenes are not files here: the host registers a
// builder per scene name that creates the scene's root objects, as the scene file would hold them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;

        public bool isDone { get; private set; }

        /// <summary>
        /// Only 0 or 1 here, unlike Unity, where a scene load reports progress rising toward 0.9
        /// before it completes at 1.
        /// </summary>
        public float progress => isDone ? 1f : 0f;

        /// <summary>
        /// Ignored here: ProcessPending finishes the load regardless, while Unity holds a load with
        /// this false at progress 0.9 until it is set true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>
        /// Ignored too: pending loads run in the order they were queued.
        /// </summary>
        public int priority { get; set; }

        /// <summary>A handler added after completion runs at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove => m_Completed -= value;
        }

        protected internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            isDone = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }

        public int buildIndex { get; }

        public bool isLoaded => name != null && SceneManager.GetActiveScene().name == name;

        public bool IsValid() => name != null;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in PlayerLoop.Objects)
            {
                if (go.transform.parent == null && go.scene.name == name)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        static readonly List<(string Name, Action Build)> s_Scenes = new List<(string, Action)>();
        static readonly Queue<(int Index, AsyncOperation Operation)> s_Pending = new Queue<(int, AsyncOperation)>();
        static Scene s_Active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => s_Scenes.Count;

        /// <summary>The host's build settings: the scene at each build index and what it holds.</summary>
        public static void AddToBuild(string sceneName, Action build) => s_Scenes.Add((sceneName, build));

        public static Scene GetActiveScene() => s_Active;

        /// <summary>A root object moves to the scene, and goes when that scene unloads.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            go.scene = scene;
            go.m_DontDestroy = false;
        }

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName);

        public static void LoadScene(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex);

        /// <summary>The load happens between frames; null and an error when the scene is not in the build.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            int index = s_Scenes.FindIndex(s => s.Name == sceneName);
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return LoadSceneAsync(index);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Scenes.Count)
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded.");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            s_Pending.Enqueue((sceneBuildIndex, operation));
            return operation;
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                (int index, AsyncOperation operation) = s_Pending.Dequeue();
                Scene previous = s_Active;
                PlayerLoop.UnloadScene();
                if (previous.IsValid())
                {
                    sceneUnloaded?.Invoke(previous);
                }
                s_Active = new Scene(s_Scenes[index].Name, index);
                activeSceneChanged?.Invoke(previous, s_Active);
                s_Scenes[index].Build();
                sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
                operation.Complete();
            }
        }
    }
}
