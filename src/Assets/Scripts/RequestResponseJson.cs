/// <summary>
/// Version reply from the server, filled by JsonUtility matching field names.
/// </summary>
[System.Serializable]
public class RequestResponseJson
{
    public string server_version;
    public string client_version;
}
