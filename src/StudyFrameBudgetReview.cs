/*
 * Runs one scripted match when the player is launched with -frame-budget-probe. Start waits for
 * content, drives the front end into a room with the chosen mode and map, and hands the local boat
 * to its bot. It then records 25 seconds of per-frame timings and profiler counters. Results are
 * written as JSON to the output path with a screenshot beside it, and the application quits. A
 * timeout or a missing camera rig instead writes a status-only report and exits with code 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeRen;
using TalbeRen.Networking;
using TalbeRen.Players;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// <summary>Disposable normal gameplay profiler enabled only by -frame-budget-probe.</summary>
public sealed class StudyFrameBudgetReview : MonoBehaviour
{
    [Serializable]public sealed class Report{public string status,device,cpu,gpu,api,unity,utc,cameraPath;public int mode,map,actualMode,actualMap,width,height,target,quality;public float renderScale,detailScale;public double refreshHz,averageFps,p95Ms,p99Ms,onePercentLowFps;public float loadingSeconds,loadingPeakMs;public string[] counters;public Frame[] frames;}
    [Serializable]public struct Frame{public float ms,cameraMs,sceneryMs;public double mainMs,renderMs,gpuMs,waitMs;public long scriptsNs,physicsNs,animationNs,gcBytes,draws,triangles;public int players,trees;public bool moving,cameraActive;public float cameraYaw;}
    readonly FrameTiming[] timings=new FrameTiming[1];readonly List<Frame> frames=new(5000);readonly List<ProfilerRecorder> recorders=new();readonly List<string> counterNames=new();
    ProfilerRecorder scripts,physics,animation,gc,draws,triangles;string output;int mode,map;bool collecting;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        // Editor sessions never install it. The created object persists across scene loads for the
        // rest of the run.
        if(Application.isEditor||Array.IndexOf(Environment.GetCommandLineArgs(),"-frame-budget-probe")<0)return;
        var reviewer=new GameObject("Local frame budget review");UnityEngine.Object.DontDestroyOnLoad(reviewer);
        reviewer.AddComponent<StudyFrameBudgetReview>();
    }
    /// <summary>
    /// Returns the value after key, or fallback when the key is absent or is the last argument.
    /// </summary>
    static string Arg(string key,string fallback){var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,key);return i>=0&&i+1<a.Length?a[i+1]:fallback;}
    /// <summary>
    /// Every recorder is kept so OnDestroy can dispose it, but only valid ones are named in the
    /// report. Invalid recorders read as -1 through Value.
    /// </summary>
    ProfilerRecorder Counter(ProfilerCategory category,string name){var r=ProfilerRecorder.StartNew(category,name);recorders.Add(r);if(r.Valid)counterNames.Add(name);return r;}
    static long Value(ProfilerRecorder r)=>r.Valid?r.LastValue:-1;
    IEnumerator Start()
    {
        // Defaults are mode 3, map 0 and a report in persistentDataPath. int.Parse throws on a
        // non-numeric mode or map.
        output=Arg("-frame-report",Path.Combine(Application.persistentDataPath,"frame-budget.json"));mode=int.Parse(Arg("-frame-mode","3"));map=int.Parse(Arg("-frame-map","0"));Application.runInBackground=true;
        // The 120 frame target stays in force until OnDestroy resets it to 0.
        StudyGameOptions.ReviewFrameTarget=120;StudyGameOptions.ApplyGraphics();scripts=Counter(ProfilerCategory.Scripts,"BehaviourUpdate");physics=Counter(ProfilerCategory.Physics,"Physics.Simulate");animation=Counter(ProfilerCategory.Animation,"Animator.Update");gc=Counter(ProfilerCategory.Memory,"GC Allocated In Frame");draws=Counter(ProfilerCategory.Render,"Draw Calls Count");triangles=Counter(ProfilerCategory.Render,"Triangles Count");
        // One 180-second deadline, counted from here, covers both the content wait and the map
        // start. loadingSeconds is also measured from here.
        var start=Time.realtimeSinceStartupAsDouble;var deadline=start+180;while((!StudyFrontEnd.Instance||!StudyContentUpdates.Ready)&&Time.realtimeSinceStartupAsDouble<deadline)yield return null;if(!StudyContentUpdates.Ready){Fail("content update timeout");yield break;}
        var menu=StudyFrontEnd.Instance;menu.ShowHome();menu.SelectMode(mode);menu.SelectMap(map);menu.SetOnlinePreview(false);menu.CreateRoom(true);StudyFrontEnd.PlayRequested=true;
        while((!RaceState.Instance||!RaceState.Instance.CanMove||menu.IsLoading||!StudyMapLoading.Ready)&&Time.realtimeSinceStartupAsDouble<deadline)yield return null;
        if(!RaceState.Instance||!RaceState.Instance.CanMove||!StudyMapLoading.Ready){Fail("map start timeout");yield break;}float loading=(float)(Time.realtimeSinceStartupAsDouble-start);
        if(!TalbeRen.CameraRig.BoatCameraRig.Active){Fail("camera rig not ready");yield break;}var bot=PiratePlayer.Local.GetComponent<StudyBot>();if(bot)bot.Automatic=true;
        Debug.Log("[FrameBudget] Measuring mode="+mode+" map="+map+" GPU="+SystemInfo.graphicsDeviceName);double measurementStarted=Time.realtimeSinceStartupAsDouble;
        var endOfFrame=new WaitForEndOfFrame();
        while(Time.realtimeSinceStartupAsDouble-measurementStarted<28)
        {
            float age=(float)(Time.realtimeSinceStartupAsDouble-measurementStarted);bool moving=age>=13;
            // From 13 seconds on, a horizontal drag scaled by frame time and screen width is
            // injected every frame. At 1920 pixels wide and 120 fps, that is 95×(1/120)×8 ≈ 6.3
            // pixels per frame.
            if(moving)StudyMobileControls.AddCameraDrag(new Vector2(95*Time.unscaledDeltaTime*Screen.width/240,0));
            // The first 3 seconds are a warm-up and are not collected. Timings are captured before
            // the end-of-frame wait, and the latest available one is read after it.
            collecting=age>=3;FrameTimingManager.CaptureFrameTimings();yield return endOfFrame;if(!collecting)continue;
            FrameTimingManager.GetLatestTimings(1,timings);var t=timings[0];var cam=Camera.main;
            frames.Add(new Frame{ms=Time.unscaledDeltaTime*1000,cameraMs=StudyPerformanceWork.CameraMs,sceneryMs=StudyPerformanceWork.SceneryMs,mainMs=t.cpuMainThreadFrameTime,renderMs=t.cpuRenderThreadFrameTime,gpuMs=t.gpuFrameTime,waitMs=t.cpuMainThreadPresentWaitTime,scriptsNs=Value(scripts),physicsNs=Value(physics),animationNs=Value(animation),gcBytes=Value(gc),draws=Value(draws),triangles=Value(triangles),players=PiratePlayer.Active.Count,trees=StudySceneryBatch.VisibleTrees,moving=moving,cameraActive=cam&&cam.isActiveAndEnabled,cameraYaw=cam?cam.transform.eulerAngles.y:0});
        }
        // Frame times are sorted ascending. p95 and p99 index at (n-1)×percent/100, and the
        // one-percent low averages the slowest n/100 frames, at least one. Example: 3000 frames
        // put p95 at index 2849 and average the slowest 30.
        var times=frames.Select(f=>(double)f.ms).OrderBy(n=>n).ToArray();int one=Math.Max(1,times.Length/100);
        var report=new Report{status="PASS",device=SystemInfo.deviceModel,cpu=SystemInfo.processorType,gpu=SystemInfo.graphicsDeviceName,api=SystemInfo.graphicsDeviceType.ToString(),unity=Application.unityVersion,utc=DateTime.UtcNow.ToString("o"),mode=mode,map=map,width=Screen.width,height=Screen.height,target=120,refreshHz=Screen.currentResolution.refreshRateRatio.value,averageFps=1000/times.Average(),p95Ms=times[(times.Length-1)*95/100],p99Ms=times[(times.Length-1)*99/100],onePercentLowFps=1000/times.Skip(times.Length-one).Average(),loadingSeconds=loading,loadingPeakMs=StudyPerformanceWork.LoadingPeakMs,counters=counterNames.ToArray(),frames=frames.ToArray()};
            report.cameraPath="Normal BoatCameraRig with injected right-drag input at 95 degrees/second";
        report.actualMode=RaceState.Instance?RaceState.Instance.ModeId:-1;report.actualMap=RaceState.Instance?RaceState.Instance.MapId:-1;report.quality=StudyGameOptions.Quality;
        // Two end-of-frame waits let the screenshot, which is taken at the end of a frame, happen
        // before Quit.
        var pipeline=GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;report.renderScale=pipeline?pipeline.renderScale:1;report.detailScale=StudyGameOptions.DetailScale;Write(report);ScreenCapture.CaptureScreenshot(Path.ChangeExtension(output,".png"));yield return endOfFrame;yield return endOfFrame;Debug.Log("[FrameBudget] PASS fps="+report.averageFps+" p95="+report.p95Ms+" GPU="+report.gpu);Application.Quit();
    }
    /// <summary>
    /// Only status is set, so every other field keeps its default in the JSON.
    /// </summary>
    void Fail(string reason){Write(new Report{status=reason});Debug.LogError("[FrameBudget] "+reason);Application.Quit(2);}
    void Write(Report report){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));File.WriteAllText(output,JsonUtility.ToJson(report,true));}
    void OnDestroy(){foreach(var r in recorders)r.Dispose();StudyGameOptions.ReviewFrameTarget=0;}

}
