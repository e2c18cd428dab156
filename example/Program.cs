// The host, the Unity player's part: builds the scene, sends Start, runs a frame every 20 ms.
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static void Main(string[] args)
    {
        var player = new PlayerLoop();
        SynchronizationContext.SetSynchronizationContext(player);
        var main = new Main();
        var percent = new TextMeshProUGUI();
        var button = new Button();
        const BindingFlags member = BindingFlags.NonPublic | BindingFlags.Instance;
        // Main's fields and its Start and OnApplicationQuit messages are non-public instance
        // members, so they are set and called by reflection, as the engine would.
        void Set(string field, object value) => typeof(Main).GetField(field, member).SetValue(main, value);
        void Send(string message) => typeof(Main).GetMethod(message, member).Invoke(main, null);
        Set("Slider", new Image());
        Set("Percent", percent);
        Set("Button", button);
        // The two URLs replace Main's values only when exactly two arguments are given.
        if (args.Length == 2)
        {
            Set("versionUrl", args[0]);
            Set("downloadUrl", args[1]);
        }

        var closed = false;
        Application.quitting += () => closed = true;
        // Each line on standard input stands for a Play click. The click waits until the button is
        // shown and is posted so it runs inside a frame. End of input closes the host on a later
        // frame.
        new Thread(() =>
        {
            while (System.Console.ReadLine() != null)
            {
                while (!button.gameObject.activeSelf) Thread.Sleep(20);
                player.Post(_ => button.onClick.Invoke(), null);
            }
            player.Post(_ => closed = true, null);
        }) { IsBackground = true }.Start();

        Send("Start");
        string shownPercent = null;
        var buttonShown = false;
        while (!closed)
        {
            player.Frame();
            // The percent text and the button's appearance are logged only when they change, so
            // the output gives one line per new value.
            if (percent.text != shownPercent) Debug.Log(shownPercent = percent.text);
            if (!buttonShown && (buttonShown = button.gameObject.activeSelf)) Debug.Log("Play shows");
            Thread.Sleep(20);
        }
        // Sent once the loop ends, whether by Application.Quit or by end of input.
        Send("OnApplicationQuit");
    }
}
