using System;
using System.Collections.Concurrent;
using System.Threading;
using forever.UnityLogger;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class UnitySceneManager
{
	public delegate void OnPreLoadingComplete();

	public delegate void OnForeverLoginComplete();

	public delegate void OnLoadingComplete();

	public static ForeverGameState GameState { get; private set; }

	public static event OnPreLoadingComplete OnAfterPreLoading;

	public static event OnForeverLoginComplete OnAfterForeverLogin;

	public static event OnLoadingComplete OnAfterLoading;

	private static readonly ConcurrentQueue<ForeverGameState> pendingStates = new();
	private static int mainThreadId;
	private static Camera menuBackdrop;
	public static bool MenuBackdropVisible => menuBackdrop != null && menuBackdrop.enabled;

	public static void Initialize()
	{
		UnityLogger.Verbose("[UnitySceneManager] Register Events");
		// Must be called on the Unity thread; that thread counts as main from here on.
		mainThreadId = Thread.CurrentThread.ManagedThreadId;
		CreateMenuBackdrop();
		PreLoading.OnPreLoadingComplete += delegate
		{
			// Invoke without a null check throws if nothing has subscribed to OnAfterPreLoading
			// yet. The same holds for the two handlers below.
			UnitySceneManager.OnAfterPreLoading.Invoke();
		};
		ForeverLogin.OnForeverLoginComplete += delegate
		{
			UnitySceneManager.OnAfterForeverLogin.Invoke();
		};
		Loading.OnLoadingCompleted += delegate
		{
			UnitySceneManager.OnAfterLoading.Invoke();
		};
	}
	/// <summary>
	/// Login/server-list state owns no scenes. The persistent backdrop is the one
	/// camera those states need; scene authority belongs to a connected session.
	/// </summary>
	private static void CreateMenuBackdrop()
	{
		var holder = new GameObject("Menu Backdrop");
		UnityEngine.Object.DontDestroyOnLoad(holder);
		menuBackdrop = holder.AddComponent<Camera>();
		// A depth of 100 draws after lower-depth cameras. With a culling mask of 0 it renders
		// nothing but a black clear.
		menuBackdrop.depth = 100;
		menuBackdrop.clearFlags = CameraClearFlags.SolidColor;
		menuBackdrop.backgroundColor = Color.black;
		menuBackdrop.cullingMask = 0;
		menuBackdrop.enabled = false;
	}

	private static bool IsMenu(ForeverGameState state)
	{
		return state == ForeverGameState.AskForServerIP || state == ForeverGameState.PreLoading
			|| state == ForeverGameState.Login;
	}

	private static void SetState(ForeverGameState newGameState)
	{
		// An established session must not outlive its scenes; every path out of
		// the world (failed ticket, disconnect, server-list return, quit) lands
		// here, and teardown is what releases the loaded scene and its objects.
		if (IsMenu(newGameState) && ClientWorldSession.Active)
			ClientWorldSession.Teardown();
		// Order matters: the old session is torn down before the client resets, and Begin runs
		// before the Loading scene is requested.
		if (newGameState == ForeverGameState.AskForServerIP)
			GameClient.ResetSession();
		if (newGameState == ForeverGameState.Loading)
			ClientWorldSession.Begin();
		if (menuBackdrop != null)
			menuBackdrop.enabled = IsMenu(newGameState);
		switch (newGameState)
		{
			case ForeverGameState.AskForServerIP:
				UnloadScene("PreLoading");
				UnloadScene("Login");
				UnloadScene("Loading");
				UnloadScene("Play");
				UnloadScene("Pause");
				// Re-entering an unloaded scene while another load is in flight
				// queues a second load and double-initializes the overlay; only
				// start a load when the scene is not already loaded.
				if (!SceneManager.GetSceneByName("AskForServerIP").isLoaded)
					SceneManager.LoadScene("AskForServerIP", LoadSceneMode.Additive);
				break;
			case ForeverGameState.PreLoading:
				UnloadScene("AskForServerIP");
				SceneManager.LoadScene("PreLoading", LoadSceneMode.Additive);
				break;
			case ForeverGameState.Login:
				UnloadScene("PreLoading");
				SceneManager.LoadScene("Login", LoadSceneMode.Additive);
				break;
			case ForeverGameState.Loading:
				// Login remains through Loading as the overlay's authentication
				// backdrop; it must end exactly once before gameplay begins, or a
				// repeated unload would initialize the overlay a second time.
				SceneManager.LoadScene("Loading", LoadSceneMode.Additive);
				break;
			case ForeverGameState.Play:
				UnloadScene("Login");
				UnloadScene("Loading");
				UnloadScene("Pause");
				SceneManager.LoadScene("Play", LoadSceneMode.Additive);
				break;
			case ForeverGameState.Pause:
				// Pause is loaded on top of Play; leaving for Play or for the server list unloads
				// it.
				SceneManager.LoadScene("Pause", LoadSceneMode.Additive);
				break;
		}

		// LoadScene finishes in the next frame, so GameState changes before the new scene's
		// objects exist.
		GameState = newGameState;
		// The active camera is whatever the current state loaded. Releasing the
		// cursor off the login screen would free the escape key that toggles the
		// in-game menu and strand the player with an undismissible overlay.
		if (IsMenu(newGameState))
		{
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
		}
	}

	// UnloadSceneAsync is a no-op for a scene that is not loaded, and login
	// attempts can retry; guarding keeps duplicate unloads from warning.
	private static void UnloadScene(string name)
	{
		if (SceneManager.GetSceneByName(name).isLoaded)
			SceneManager.UnloadSceneAsync(name);
	}

	/// <summary>
	/// Transport callbacks arrive on the network thread. Scene loading, remote
	/// authority and game state are Unity/server-owned, so transitions cross to
	/// the Unity thread instead of racing gameplay reads on another thread.
	/// </summary>
	public static void EnterState(ForeverGameState newGameState)
	{
		if (mainThreadId == 0)
			throw new InvalidOperationException(
				"UnitySceneManager.Initialize must run before EnterState.");
		// A call on the main thread applies at once, ahead of any transitions still queued.
		if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
			SetState(newGameState);
		else
			pendingStates.Enqueue(newGameState);
	}

	public static void ProcessPendingStates()
	{
		// Must run on the main thread. It applies every queued transition, in arrival order,
		// within one call.
		while (pendingStates.TryDequeue(out var state))
			SetState(state);
	}
}
