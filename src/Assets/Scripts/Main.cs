/*
 * Runs a launcher that asks a version endpoint for the current server and client versions and
 * compares them with the pair saved in PlayerPrefs. When they differ or the executable is missing,
 * it downloads and extracts the game archive into persistent storage. The POST coroutine hands its
 * parsed reply to CheckVersions, which starts the download. WebClient events then drive the
 * progress bar and, on completion, Unpack, which saves pending versions and shows the launch
 * button.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

public class Main : MonoBehaviour
{
    /// <summary>
    /// Both URLs are serialized, so values set in the Inspector replace these defaults.
    /// </summary>
    [SerializeField] private string versionUrl = "https://api.launcher.example/common/version";
    [SerializeField] private string downloadUrl = "https://files.launcher.example/Standalone.zip";
    /// <summary>
    /// Folder under Application.persistentDataPath that receives the extracted archive and holds
    /// the executable.
    /// </summary>
    private const string unpackDirectory = "game";
    private const string executableName = "IN.exe";
    
    [SerializeField] private Image Slider;
    [SerializeField] private TextMeshProUGUI Percent;
    [SerializeField] private Button Button;
    
    /// <summary>
    /// Kept in a field so OnApplicationQuit can cancel a download that is still running.
    /// </summary>
    private WebClient webClient;
    /// <summary>
    /// Versions waiting to be saved; set only when the reply differs from the stored pair, and
    /// written to PlayerPrefs by Unpack after a successful extraction.
    /// </summary>
    private RequestResponseJson newVersions;


    private void Start()
    {
        Debug.Log("Post request");
        Button.onClick.AddListener(LaunchExecutable);
        
        // CheckVersions is invoked only on a successful reply; a failed request is just logged and
        // no download starts.
        StartCoroutine(PostRequest(CheckVersions));
    }

    private void OnApplicationQuit()
    {
        webClient?.CancelAsync();
    }

    private void CheckVersions(RequestResponseJson response)
    {
        // Three cases: stored versions match and the executable exists, so only the button is
        // shown; they match but the executable is gone, so it downloads again with nothing new to
        // save; or they differ or are absent, so it downloads.
        if (PlayerPrefs.HasKey("server_version") && PlayerPrefs.HasKey("client_version"))
        {
            if (PlayerPrefs.GetString("server_version") == response.server_version && PlayerPrefs.GetString("client_version") == response.client_version)
            {
                Debug.Log("No update req");

                var executablePath = Path.Combine(Path.Combine(Application.persistentDataPath, unpackDirectory), executableName);
                
                if (File.Exists(executablePath))
                {
                    ShowButton();
                    return;
                }
                
                StartCoroutine(StartDownload());
                
                
                return;
            }
            
            newVersions = response;
            StartCoroutine(StartDownload());
            
        }
        else
        {
            // First run seeds both keys with "0"; newVersions stays null here, so Unpack leaves
            // these values in place.
            PlayerPrefs.SetString("server_version", "0");
            PlayerPrefs.SetString("client_version",  "0");
            
            StartCoroutine(StartDownload());
            
        }
        
        
    }

    private IEnumerator PostRequest(Action<RequestResponseJson> callback)
    {
        // RequestJson has no fields, so JsonUtility turns it into the empty object "{}".
        var req = new RequestJson();

        string jsonData = JsonUtility.ToJson(req);
        byte[] postData = Encoding.UTF8.GetBytes(jsonData);

        
        using UnityWebRequest www = new UnityWebRequest(versionUrl, "POST");
        
        www.uploadHandler = new UploadHandlerRaw(postData);
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SetRequestHeader("Content-Type", "application/json");

        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
        {
            Debug.LogError(www.error);
        }
        else
        {
            Debug.Log("Responmse no error");
            string responseJson = www.downloadHandler.text;
            RequestResponseJson response = JsonUtility.FromJson<RequestResponseJson>(responseJson);
            Debug.Log("POST Response: " + responseJson);
            
            callback?.Invoke(response);
        }
    }

    private IEnumerator StartDownload()
    {
        // Waits for the inner coroutine, which ends as soon as DownloadFileAsync queues the
        // download, not when the file arrives.
        yield return StartCoroutine(DownloadAndUnpackArchive());
    }
    
    private IEnumerator DownloadAndUnpackArchive()
    {
        string zipPath = Path.Combine(Application.persistentDataPath, "archive.zip");
        Debug.Log(zipPath);
        webClient = new WebClient();

        yield return new WaitForEndOfFrame();



        try
        {
            Debug.Log("Download started");

            // Handlers are attached before the download starts so no progress or completion event
            // is missed; completion goes straight to Unpack.
            webClient.DownloadFileCompleted += Unpack;
            webClient.DownloadProgressChanged += OnDownloadProgressChanged;
            webClient.DownloadFileAsync(new Uri(downloadUrl), zipPath);


        }
        catch (Exception ex)
        {
            Debug.LogError("Error downloading archive: " + ex.Message);
            yield break;
        }
    }
    
    private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
        // Fraction of the archive received: 512 of 2048 bytes gives 0.25, drawn as a
        // quarter-filled image and "25.00%".
        var progress = (float)e.BytesReceived / e.TotalBytesToReceive;
        
        Slider.fillAmount = progress;
        Percent.text = (progress *100).ToString("F2") + "%";
    }
    
    private void Unpack(object sender, AsyncCompletedEventArgs e)
    {
        Debug.Log("Download completed.");

        // Extraction, saving versions and showing the button happen only when the download
        // finished without an error.
        if (e.Error == null)
        {
            var zipPath = Path.Combine(Application.persistentDataPath, "archive.zip");
            var outputPath = Path.Combine(Application.persistentDataPath, unpackDirectory);
            
            // ZipFile.ExtractToDirectory throws when a target file already exists, so the previous
            // install is removed first.
            if (Directory.Exists(outputPath))
            {
                DeleteDirectory(outputPath);
            }
            
            ZipUtils.Unzip(zipPath, outputPath);
            if (newVersions != null)
            {
                PlayerPrefs.SetString("server_version", newVersions.server_version);
                PlayerPrefs.SetString("client_version",  newVersions.client_version);
            }
            ShowButton();
        }
        else
        {
            Debug.LogError("Error downloading archive: " + e.Error?.Message);
        }
    }
    
    private void DeleteDirectory(string directoryPath)
    {
        string[] files = Directory.GetFiles(directoryPath);
        string[] subdirectories = Directory.GetDirectories(directoryPath);

        // Clears attributes so read-only files can be deleted, recurses into subfolders, then
        // deletes this folder non-recursively because it is empty by then.
        foreach (string file in files)
        {
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        foreach (string subdirectory in subdirectories)
        {
            DeleteDirectory(subdirectory);
        }
        Directory.Delete(directoryPath, false);
        
        Debug.Log("Directory deleted successfully.");
    }
    
    private void ShowButton()
    {
        Button.gameObject.SetActive(true);
        Percent.text = "100%";
        Slider.fillAmount = 1;
    }
    
    private void LaunchExecutable()
    {
        Debug.Log("Pretend launch");
        
        var executablePath = Path.Combine(Path.Combine(Application.persistentDataPath, unpackDirectory), executableName);

        if (File.Exists(executablePath))
        {
            // Create a new process
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = executablePath;
            // Shell execution is required for the runas verb, which asks Windows to start the game
            // with administrator rights.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";

            try
            {
                // Start the process
                Process.Start(startInfo);
                Debug.Log("Executable launched.");

                Application.Quit();
            }
            catch (Win32Exception e)
            {
                // Declining the elevation prompt also surfaces here as a Win32Exception.
                Debug.Log("Failed to execute the executable as administrator: " + e.Message);
            }


        }
        else
        {
            Debug.LogError("Executable file not found: " + executablePath);
            
            // A missing executable triggers a fresh download and extraction instead of a launch.
            StartCoroutine(StartDownload());
        }
        
        
    }
    
}
