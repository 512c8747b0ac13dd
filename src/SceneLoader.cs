/*
 * Loads MainSceneV2 asynchronously on Start, holding activation until a local progress value
 * passes 0.99.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoader : MonoBehaviour
{
    private Coroutine loadSceneRoutine = null;

    void Start()
    {
        StartSceneChange("MainSceneV2", false);  
    }


    /// <summary>
    /// Ignores requests while a load is already running.
    /// </summary>
    private void StartSceneChange(string sceneToLoad, bool hold)
    {
        if (loadSceneRoutine == null)
            loadSceneRoutine = StartCoroutine(LoadSceneAsyncCR(sceneToLoad, hold));
    }

    IEnumerator LoadSceneAsyncCR(string sceneToLoad, bool hold)
    {
        float progress = 0.1f;

        if (hold)
            yield return new WaitForSecondsRealtime(2f);

        AsyncOperation sceneLoader = SceneManager.LoadSceneAsync(sceneToLoad, mode: LoadSceneMode.Single);

        sceneLoader.allowSceneActivation = false;

        Debug.Log(" loaderProgress:  " + sceneLoader.progress + " | isDone: " + sceneLoader.isDone);

        // Unity's load progress halts at 0.9 while activation is held; from then on the local
        // value grows by deltaTime per frame, so if loading reaches 0.9 at once, activation
        // follows about 0.9 seconds later.
        while (progress <= 0.99f)
        {
            if (sceneLoader.progress >= 0.9f)
            {
                progress += (Time.deltaTime / 1);
            }
            else
            {
                progress = Mathf.Clamp(sceneLoader.progress, 0.1f, 1);
            }


            yield return new WaitForEndOfFrame();
        }

        sceneLoader.allowSceneActivation = true;
        loadSceneRoutine = null;  
    }

}
