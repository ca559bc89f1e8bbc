/// <summary>The client's screens; each one is a scene UnitySceneManager loads.</summary>
public enum ForeverGameState
{
    AskForServerIP,
    PreLoading,
    Login,
    Loading,
    Play,
    Pause,
}
