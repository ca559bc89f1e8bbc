// Stand-in for the Unity player that runs the client: builds the start scene (the client object with
// ClientUpdateLoop and its PlayerStateData, the automation object, the ThreadedDataRequester, the two
// teleport zones MapManager finds), builds the scenes UnitySceneManager loads by name, runs the
// [RuntimeInitializeOnLoadMethod] methods and steps 60 Hz frames, paced in real time (or as fast as
// possible with -fastFrames, each as long as it took), until Application.Quit. The client reads the
// command line itself (Environment.GetCommandLineArgs).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using KinematicCharacterController.Examples;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    public static class Player
    {
        public const float FrameSeconds = 1f / 60f;

        // What each scene holds; a scene without an entry loads empty.
        static readonly Dictionary<string, Action> Scenes = new()
        {
            ["AskForServerIP"] = () =>
            {
                Transform canvas = Canvas();
                Script<AskForServerIP>("AskForServerIP", s =>
                {
                    s.serverIPInput = Field("ServerIPInput", canvas, new Vector2(0, 60));
                    s.serverPortInput = Field("ServerPortInput", canvas, new Vector2(0, 26));
                    s.buttonConnect = Button("btnConnect", "Verbinden", canvas);
                    s.eventSystem = Events();
                });
            },
            ["PreLoading"] = () => Script<PreLoading>("PreLoading", s => s.slider = Widget<Slider>("Slider", Canvas())),
            ["Login"] = () =>
            {
                Transform canvas = Canvas();
                Script<ForeverLogin>("ForeverLogin", s =>
                {
                    Set(s, "usernameInput", Field("UsernameInput", canvas, new Vector2(0, 60)));
                    Set(s, "buttonLogin", Button("btnLogin", "Anmelden", canvas));
                    s.eventSystem = Events();
                });
            },
            ["Loading"] = () => Script<Loading>("Loading", s => s.slider = Widget<Slider>("Slider", Canvas())),
            ["Play"] = () => { Script<SimpleChatHandler>("Chat", null); Script<UnityMouseCapture>("MouseCapture", null); },
        };

        static int Main(string[] args)
        {
            bool fast = args.Contains("-fastFrames");
            Start();
            var clock = Stopwatch.StartNew();
            TimeSpan last = TimeSpan.Zero;
            for (long frame = 1; ; frame++)
            {
                // Unpaced frames take the real time since the last one, as the engine's do.
                TimeSpan now = clock.Elapsed;
                FrameLoop.Step(fast ? (float)(now - last).TotalSeconds : FrameSeconds);
                last = now;
                if (FrameLoop.QuitRequested) return FrameLoop.ExitCode;
                TimeSpan ahead = TimeSpan.FromSeconds(frame * (double)FrameSeconds) - clock.Elapsed;
                if (!fast && ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
        }

        // The engine's start: initializers before the first scene, the first scene, initializers after it.
        public static void Start()
        {
            SceneManager.sceneLoaded += (scene, mode) => { if (Scenes.TryGetValue(scene.name, out Action build)) build(); };
            Assembly client = typeof(ClientUpdateLoop).Assembly;
            Assembly[] scripts = client.GetReferencedAssemblies().Select(Assembly.Load).Append(client)
                .Where(a => a == client || a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")).ToArray();
            FrameLoop.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, scripts);
            BuildStartScene();
            FrameLoop.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, scripts);
        }

        static void BuildStartScene()
        {
            new GameObject("CubeTPSphereToFloor").AddComponent<Teleporter>();
            new GameObject("CubeTPFloorToSphere").AddComponent<Teleporter>();
            Script<ClientTestAutomation>("ClientTestAutomation", null);
            Script<ThreadedDataRequester>("ThreadedDataRequester", null);
            Script<ClientUpdateLoop>("Client", s => s.LocalPlayer = ScriptableObject.CreateInstance<PlayerStateData>());
        }

        // A scene object's fields are set before it wakes, as when the engine loads it from a scene file.
        static T Script<T>(string name, Action<T> wire) where T : MonoBehaviour
        {
            var host = new GameObject(name);
            host.SetActive(false);
            T script = host.AddComponent<T>();
            wire?.Invoke(script);
            host.SetActive(true);
            return script;
        }

        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        static Transform Canvas() => new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;

        static EventSystem Events() => new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();

        static T Widget<T>(string name, Transform parent) where T : Component
        {
            var widget = new GameObject(name, typeof(RectTransform), typeof(T));
            widget.transform.SetParent(parent, false);
            return widget.GetComponent<T>();
        }

        static InputField Field(string name, Transform parent, Vector2 position)
        {
            var field = Widget<InputField>(name, parent);
            var rect = (RectTransform)field.transform;
            rect.sizeDelta = new Vector2(300, 30);
            rect.anchoredPosition = position;
            field.placeholder = Widget<Text>("Placeholder", field.transform);
            field.textComponent = Widget<Text>("Text", field.transform);
            return field;
        }

        static Button Button(string name, string label, Transform parent)
        {
            var button = Widget<Button>(name, parent);
            ((RectTransform)button.transform).sizeDelta = new Vector2(160, 30);
            Widget<Text>("Text", button.transform).text = label;
            return button;
        }
    }
}
