/// <summary>
/// Empty request body, serialized by JsonUtility into an empty JSON object.
/// </summary>
[System.Serializable]
public class RequestJson
{
}
