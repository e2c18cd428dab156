// Stand-in for the Unity engine: only what the scripts and the host call.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class GameObject
    {
        /// <summary>
        /// A GameObject starts inactive in this stub, unlike Unity, where a new GameObject is
        /// active.
        /// </summary>
        public bool activeSelf { get; private set; }
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
    }

    public class WaitForEndOfFrame { }

    public class MonoBehaviour
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Step(Coroutine coroutine)
        {
            var waitingFor = coroutine.routine.Current;
            if (waitingFor is Coroutine inner && running.Contains(inner) || waitingFor is Task request && !request.IsCompleted) return;
            if (!coroutine.routine.MoveNext()) running.Remove(coroutine);
        }
    }

    // A frame runs what other threads post, then steps the coroutines.
    public class PlayerLoop : SynchronizationContext
    {
        readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));

        public void Frame()
        {
            while (posted.TryDequeue(out var action)) action();
            foreach (var coroutine in MonoBehaviour.running.ToArray()) MonoBehaviour.Step(coroutine);
        }
    }

    public static class Application
    {
        /// <summary>
        /// The data path is a Launcher folder under local application data, not Unity's path built
        /// from company and product names.
        /// </summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher")).FullName;

        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }

    public static class PlayerPrefs
    {
        static string FileOf(string key) => Path.Combine(Application.persistentDataPath, "PlayerPrefs." + key);

        public static bool HasKey(string key) => File.Exists(FileOf(key));
        /// <summary>
        /// A key that was never set makes this throw, because the file is missing, unlike Unity,
        /// which returns an empty string.
        /// </summary>
        public static string GetString(string key) => File.ReadAllText(FileOf(key));
        public static void SetString(string key, string value) => File.WriteAllText(FileOf(key), value);
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
        /// <summary>
        /// Newtonsoft also fills public properties and skips private SerializeField fields, unlike
        /// Unity's JsonUtility, which uses public and SerializeField fields only.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace UnityEngine.UI
{
    public class Image
    {
        public float fillAmount;
    }

    public class Button
    {
        public GameObject gameObject { get; } = new GameObject();
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            event Action listeners;
            public void AddListener(Action call) => listeners += call;
            public void Invoke() => listeners?.Invoke();
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI
    {
        public string text;
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandlerBuffer
    {
        public string text;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError, ProtocolError }

        readonly WebClient client = new WebClient();
        readonly string url, method;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandlerBuffer downloadHandler;
        public Result result;
        public string error;

        public UnityWebRequest(string url, string method) => (this.url, this.method) = (url, method);

        public void SetRequestHeader(string name, string value) => client.Headers[name] = value;

        public Task SendWebRequest() => Task.Run(() =>
        {
            try
            {
                downloadHandler.text = Encoding.UTF8.GetString(client.UploadData(url, method, uploadHandler.data));
            }
            catch (WebException e)
            {
                result = e.Response is HttpWebResponse ? Result.ProtocolError : Result.ConnectionError;
                error = e.Message;
            }
        });

        public void Dispose() => client.Dispose();
    }
}
