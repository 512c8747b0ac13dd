/*
 * Starts a webcam feed, shows it on a set of RawImages through a rotating preview material, and
 * stops it again. StartCamera runs one coroutine at a time that requests camera and microphone
 * permission, picks a device, creates or reuses the WebCamTexture and, once frames arrive, sets up
 * each active image with its paired aspect fitter. StopCamera and OnDisable end that coroutine and
 * clear its handle.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CameraPreviewTex : MonoBehaviour
{
    public RawImage[] rawImages;

    public AspectRatioFitter[] aspectFitters;

    public WebCamTexture cameraTexture { get; private set; }
    /// <summary>
    /// Swaps the texture's sides for a quarter-turn rotation: a 1280x720 feed at 90 degrees reports
    /// 720 here and 1280 from height. Needs cameraTexture to exist.
    /// </summary>
    public int width
    {
        get
        {
            if(cameraTexture.videoRotationAngle == 90 || cameraTexture.videoRotationAngle == 270)
            {
                return cameraTexture.height;
            }
            else
            {
                return cameraTexture.width;
            }

        }
    }
    public int height
    {
        get
        {
            if (cameraTexture.videoRotationAngle == 90 || cameraTexture.videoRotationAngle == 270)
            {
                return cameraTexture.width;
            }
            else
            {
                return cameraTexture.height;
            }
        }
    }

    public int texWidth = 1280;
    public int texHeight = 720;

    /// <summary>
    /// Non-null while a start is running; StartCamera then returns this handle instead of starting
    /// another.
    /// </summary>
    private Coroutine cameraStartRoutine = null;

    private void OnDisable()
    {
        StopAllCoroutines();
        cameraStartRoutine = null;
    }

    /// <summary>
    /// Callers can yield on the returned coroutine to continue once the images are set up.
    /// </summary>
    public Coroutine StartCamera()
    {
        if(cameraStartRoutine == null)
           cameraStartRoutine = StartCoroutine(StartCameraPreviewCR());

        return cameraStartRoutine;
    }

    public void StopCamera()
    {
        if(cameraTexture == null)
        {
            return;
        }

        // The texture object is kept, so the next start reuses it with the size it was created with,
        // unless another camera has been chosen.
        cameraTexture.Stop();

        // Detaches the feed from every image, releasing it first only if it is a RenderTexture.
        for (int i = 0; i < rawImages.Length; ++i)
        {
            var ri = rawImages[i];
            if(ri.texture != null)
            {
                RenderTexture renderTex = ri.texture as RenderTexture;
                if(renderTex != null)
                {
                    renderTex.Release();
                }
                ri.texture = null;
            }
        }

        if(cameraStartRoutine != null)
        {
            StopCoroutine(cameraStartRoutine);
            cameraStartRoutine = null;
        }
    }

    public bool isCameraPlaying { 
        get { 
            if(cameraTexture != null)
            {
                return cameraTexture.isPlaying;
            }
            return false;
        }
    }

    IEnumerator StartCameraPreviewCR()
    {
        if (WebCamTexture.devices.Length == 0)
        {
            Debug.Log("No devices found");
            yield break;
        }

        // Both permissions must be granted or the routine ends here.
        yield return Application.RequestUserAuthorization(UserAuthorization.WebCam | UserAuthorization.Microphone);

        if (!Application.HasUserAuthorization(UserAuthorization.WebCam | UserAuthorization.Microphone))
        {
            yield break;
        }

        string camName = null;
        bool useFrontCam = true;

        // Desktop and WebGL use the camera chosen in AppManager; Android and iOS take the first
        // front-facing device, leaving camName null if none exists.
        switch (Application.platform)
        {
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.WebGLPlayer:
                useFrontCam = false;
                break;
            case RuntimePlatform.Android:
            case RuntimePlatform.IPhonePlayer:
                useFrontCam = true;
                break;
        }

        if (useFrontCam)
        {
            foreach (var cam in WebCamTexture.devices)
                if (useFrontCam && cam.isFrontFacing)
                {
                    camName = cam.name;
                    break;
                }
        }
        else
        {
            camName = AppManager.instance.selectedCamera;
        }

        if(cameraTexture == null || cameraTexture.deviceName != camName)
        {
            cameraTexture = new WebCamTexture(camName, texWidth, texHeight);
        }

        if(!cameraTexture.isPlaying)
        {
            cameraTexture.Play();
        }

        
        // Wait until the camera actually starts sending valid frames.
        yield return new WaitUntil(() => cameraTexture.width != 16 && cameraTexture.height != 16);

        for (int i = 0; i < rawImages.Length; ++i)
        {
            var ri = rawImages[i];

            if(!ri.gameObject.activeInHierarchy)
            {
                continue;
            }

            ri.texture = cameraTexture;
            // Each start assigns a new material; rotation goes in radians, so 90 degrees becomes
            // about 1.571, and a vertically mirrored feed gets a scale of -1.
            ri.material = new Material(Shader.Find("Hidden/NatCorder/CameraPreview"));
            ri.material.SetFloat("_Rotation", cameraTexture.videoRotationAngle * Mathf.PI / 180f);
            ri.material.SetFloat("_Scale", cameraTexture.videoVerticallyMirrored ? -1f : 1f);

            // aspectFitters is read at the same index as rawImages. A 1280x720 feed gives a ratio
            // of 1.778, or 0.5625 when rotated 90 or 270 degrees.
            var aspectFitter = aspectFitters[i];
            aspectFitter.aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
            if (cameraTexture.videoRotationAngle == 90 || cameraTexture.videoRotationAngle == 270)
            {
                aspectFitter.aspectRatio = (float)cameraTexture.height / cameraTexture.width;
            }
            else
            {
                aspectFitter.aspectRatio = (float)cameraTexture.width / cameraTexture.height;
            }
        }

        // Clearing the handle at the end lets the next StartCamera run the routine again.
        cameraStartRoutine = null;
    }
}
