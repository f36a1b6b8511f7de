// Stand-in for the Unity engine (not Unity): the one scene the stand-in player runs, and SceneManager over it.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name
        {
            get { return "Main"; }
        }

        public int buildIndex
        {
            get { return 0; }
        }

        public bool isLoaded
        {
            get { return true; }
        }

        // Root objects of the scene, in creation order, those under DontDestroyOnLoad included.
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in GameObject.StandInAll)
            {
                if (Object.IsAlive(go) && go.transform.standInParent == null)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        public static int sceneCount
        {
            get { return 1; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene();
        }

        public static Scene GetSceneAt(int index)
        {
            return new Scene();
        }

        internal static int StandInRootIndex(Transform t)
        {
            return System.Array.IndexOf(GetActiveScene().GetRootGameObjects(), t.gameObject);
        }
    }
}
