// Stand-in for the Unity engine, which hosts this library and is not rebuilt here: only the
// members the library calls, plus Engine.RunFrame, the engine's own frame loop, which the example
// and the tests call in their loop.
namespace UnityEngine {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;

    public class Object {
        internal bool destroyed;

        /// <summary>False once destroyed, like the engine's overloaded bool check.</summary>
        public static implicit operator bool(Object obj) {
            return (object)obj != null && !obj.destroyed;
        }

        /// <summary>Destroys at once; a GameObject takes its components with it.</summary>
        public static void Destroy(Object obj) {
            if(!obj) {
                return;
            }
            obj.destroyed = true;
            var go = obj as GameObject;
            if(go != null) {
                foreach(var component in go.components) {
                    Destroy(component);
                }
            }
            var behaviour = obj as MonoBehaviour;
            if(behaviour != null) {
                behaviour.StopAllCoroutines();
                Engine.SendMessage(behaviour, "OnDestroy");
            }
        }

        /// <summary>There are no scenes to survive here.</summary>
        public static void DontDestroyOnLoad(Object target) {
        }
    }

    public class GameObject : Object {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) {
        }

        public T AddComponent<T>() where T : MonoBehaviour, new() {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            Engine.SendMessage(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object {
        public GameObject gameObject { get; internal set; }

        /// <summary>Runs the routine to its first yield at once; the frames run the rest.</summary>
        public void StartCoroutine(IEnumerator routine) {
            Engine.Start(this, routine);
        }

        public void StopAllCoroutines() {
            Engine.StopAll(this);
        }
    }

    public class WaitForSeconds {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    /// <summary>The engine's frame loop, which runs on the thread that calls RunFrame.</summary>
    public static class Engine {
        private class Routine {
            public MonoBehaviour owner;
            public IEnumerator body;
            public DateTime resumeAt;
            public bool stopped;
        }

        private static readonly List<Routine> routines = new List<Routine>();

        /// <summary>
        /// Runs one frame: resumes each live coroutine whose wait is over. A coroutine that throws
        /// ends and its exception is printed.
        /// </summary>
        public static void RunFrame() {
            foreach(var routine in routines.ToArray()) {
                if(!routine.stopped && DateTime.UtcNow >= routine.resumeAt) {
                    Step(routine);
                }
            }
            routines.RemoveAll(routine => routine.stopped);
        }

        internal static void Start(MonoBehaviour owner, IEnumerator body) {
            var routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Step(routine);
        }

        internal static void StopAll(MonoBehaviour owner) {
            foreach(var routine in routines) {
                if(routine.owner == owner) {
                    routine.stopped = true;
                }
            }
        }

        private static void Step(Routine routine) {
            try {
                if(!routine.body.MoveNext()) {
                    routine.stopped = true;
                    return;
                }
            } catch(Exception e) {
                routine.stopped = true;
                Console.Error.WriteLine(e);
                return;
            }
            var wait = routine.body.Current as WaitForSeconds;
            // null and anything else wait one frame.
            routine.resumeAt = wait != null ? DateTime.UtcNow.AddSeconds(wait.seconds) : DateTime.MinValue;
        }

        /// <summary>Calls a message method such as Awake or OnDestroy, of any access, if the component has one.</summary>
        internal static void SendMessage(MonoBehaviour component, string name) {
            var method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(method != null) {
                method.Invoke(component, null);
            }
        }
    }
}
