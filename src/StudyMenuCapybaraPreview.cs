/*
 * Shows a 3D model, loaded by name from Resources, as a picture on RawImage UI elements by drawing
 * it into an offscreen RenderTexture. Bind or BindPortrait registers the views first. The first
 * shown SetAppearance then builds a hidden stage through Initialize: the model, one tinted
 * material and a disabled camera. LateUpdate redraws only when the dirty flag is set by a pose,
 * colour, rotation or visibility change. Hiding frees the texture, and showing again recreates it.
 * Dragging a bound view goes through StudyMenuCapybaraDrag into Rotate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class StudyMenuCapybaraPreview : MonoBehaviour
{
	/// <summary>
	/// Every renderer on the stage is moved to this layer and the camera's culling mask sees only
	/// it, so the rest of the scene never enters the picture.
	/// </summary>
	const int PreviewLayer = 31;

	GameObject stage, model;
	Camera portraitCamera;
	Material coat;
	StudyMenuCapybaraAnimator animation;
	RenderTexture portraitTarget;
   /// <summary>
   /// Full views show the whole texture; head views show a crop of it.
   /// </summary>
   List<RawImage> fullViews = new List<RawImage>();
   List<RawImage> headViews = new List<RawImage>();
   Color color;
   /// <summary>
   /// started is the clock origin handed to Pose; nextAnimation throttles how often a new pose is
   /// taken.
   /// </summary>
   float yaw = -24f, started, nextAnimation;
	int textureWidth = 768, textureHeight = 1152, renderCount;
	bool dirty = true;
	/// <summary>
	/// Shared counter that gives each preview its own stage slot and start offset.
	/// </summary>
	static int nextStage;

	public string ModelResource { get; set; } = "MenuCapybara/CuriousBear";
	public StudyHoneybearMotion.Mood Emotion { get; set; }
	public bool UpperBodyPortrait { get; set; }
	public bool AnimationEnabled { get; set; }

	public bool Ready => model && portraitTarget && portraitTarget.IsCreated();
	public bool Visible => stage && stage.activeSelf;
	public int TriangleCount => model ? (int) model.GetComponentInChildren<SkinnedMeshRenderer> ().sharedMesh.GetIndexCount (0) / 3 : 0;
	public int RenderCount => renderCount;
	public float Yaw => yaw;
	public float PoseTime => animation ? animation.LastPoseTime : 0f;
	public float Blink => animation ? animation.Blink : 0f;
	public float WaveAmount => animation ? animation.WaveAmount : 0f;
   public RenderTexture PortraitTexture => portraitTarget;
   public Color CoatColor => coat ? coat.color : color;
   public SkinnedMeshRenderer CharacterRenderer => model ? model.GetComponentInChildren<SkinnedMeshRenderer> () : null;

	public void Bind (RawImage home, RawImage profile, RawImage avatar, RawImage preparedAvatar)
	{
      // Runs once: a second call returns because the list is already filled. Only home and profile
      // are registered.
      if (fullViews.Count > 0)
         return;
      fullViews.Add(home);
      fullViews.Add(profile);
      foreach (RawImage view in fullViews)
      {
         view.material = null;
         view.raycastTarget = true;
         view.gameObject.AddComponent<StudyMenuCapybaraDrag>().Preview = this;
      }
	}

   public void BindPortrait(RawImage portrait, RawImage avatar = null, float angle = -24f)
   {
      fullViews.Add(portrait);
      if (avatar)
         headViews.Add(avatar);
      portrait.material = null;
      // The size is used the next time SetAppearance creates the texture, so calling this before
      // showing decides its resolution.
      textureWidth = UpperBodyPortrait ? 768 : 512;
      textureHeight = 768;
      yaw = angle;
   }

   public void SetPresented(bool shown)
   {
      // Reapplies the current colour only when visibility actually changes.
      if (Visible != shown)
         SetAppearance(color, shown);
   }

	bool Initialize ()
	{
		// An existing stage means setup is done; a missing prefab returns false and SetAppearance
		// stops.
		if (stage)
			return true;
		GameObject prefab = Resources.Load<GameObject> (ModelResource);
		if (!prefab)
			return false;
		int index = nextStage++;
      bool highFidelity = ModelResource == "MenuCapybara/Honeybear" && fullViews.Count > 1;
      stage = new GameObject ("Capivara 3D - palco exclusivo do menu");
      // Stages sit 30 units apart, beyond the camera's 12-unit far clip, so one preview's camera
      // never sees a neighbour on the same layer.
      stage.transform.position = new Vector3 (3000 + index * 30, 3000, 3000);
      stage.layer = PreviewLayer;
      Object.DontDestroyOnLoad (stage);
      model = Object.Instantiate (prefab, stage.transform, false);
      model.layer = PreviewLayer;
      // A copy of the first renderer's material is shared by all renderers, so setting coat.color
      // tints the whole model without touching the prefab's asset.
      coat = new Material (model.GetComponentInChildren<Renderer> ().sharedMaterial);
      coat.color = color;
      foreach (Renderer renderer in model.GetComponentsInChildren<Renderer> ())
		{
         renderer.gameObject.layer = PreviewLayer;
         renderer.sharedMaterial = coat;
      }
      if (highFidelity)
		{
         textureWidth = 1536;
         textureHeight = 1152;
      }
      if (Application.isMobilePlatform)
		{
         int maximum = highFidelity ? StudyMobilePerformance.Current.previewWidth : StudyMobilePerformance.Current.portraitWidth;
         if (textureWidth > maximum)
			{
            // Keeps the aspect ratio; for example 1536x1152 with a maximum of 1024 gives 1024x768.
            textureHeight = Mathf.RoundToInt (textureHeight * (maximum / (float) textureWidth));
            textureWidth = maximum;
         }
      }
      animation = model.GetComponent<StudyMenuCapybaraAnimator> ();
      animation.Initialize (coat);
		if (model.GetComponent<StudyHoneybearMotion> ())
			AnimationEnabled = true;
		animation.SetEmotion (Emotion);
      // Small textures start 0, 0.7, 1.4 or 2.1 seconds into the animation by index, so several
      // previews are out of step.
      started = Time.unscaledTime -
		          (textureWidth <= 512 ? (index % 4) * 0.7f : 0f);
		animation.Pose (0f);
      GameObject cameraObject = new GameObject ("Camera da capivara do menu");
      cameraObject.transform.SetParent (stage.transform, false);
      portraitCamera = cameraObject.AddComponent<Camera> ();
      // Left disabled so it draws only when RenderNow calls Render.
      portraitCamera.enabled = false;
      portraitCamera.cullingMask = 1 << PreviewLayer;
      portraitCamera.clearFlags = CameraClearFlags.SolidColor;
      // A transparent clear lets the UI behind the RawImage show around the model.
      portraitCamera.backgroundColor = Color.clear;
      portraitCamera.orthographic = true;
      portraitCamera.nearClipPlane = 0.1f;
      portraitCamera.farClipPlane = 12f;
      portraitCamera.allowHDR = false;
      portraitCamera.allowMSAA = true;
      portraitCamera.useOcclusionCulling = false;
      dirty = true;
      return true;
   }

   public void SetAppearance (Color selected, bool shown)
	{
		if (color != selected) {
			color = selected;
			dirty = true;
		}
		if (!shown) {
			if (stage)
				stage.SetActive (false);
			// Hiding frees the texture memory as well as deactivating the stage.
			ReleaseTargets ();
			return;
		}
		if (!Initialize ())
			return;
		if (!stage.activeSelf) {
			stage.SetActive (true);
			// Showing again restarts the pose clock and the presentation.
			started = Time.unscaledTime;
			animation.RestartPresentation ();
			dirty = true;
		}
		if (!portraitTarget) {
			portraitTarget = Target (textureWidth, textureHeight);
			dirty = true;
		}
		coat.color = color;
      foreach (RawImage view in fullViews)
		{
         view.texture = portraitTarget;
         view.material = null;
         view.uvRect = new Rect (0, 0, 1, 1);
      }
      foreach (RawImage view in headViews)
      {
         view.texture = portraitTarget;
         view.material = null;
         // Crops the upper part of the picture: from 23% across and 55% up, 67% wide and 42% tall.
         view.uvRect = new Rect(.23f, .55f, .67f, .42f);
      }
   }

   static RenderTexture Target (int width, int height)
	{
		RenderTexture result = new RenderTexture (width, height, 24, RenderTextureFormat.ARGB32);
		// Uses 2x MSAA only off mobile, above 512 pixels wide and where multisampled textures are
		// supported.
		result.antiAliasing = !Application.isMobilePlatform && width > 512 && SystemInfo.supportsMultisampledTextures > 0 ? 2 : 1;
		result.filterMode = FilterMode.Bilinear;
      result.wrapMode = TextureWrapMode.Clamp;
      result.name = "Capivara animada - corpo e avatares";
		result.Create ();
		return result;
	}

   bool FullPortraitVisible()
   {
      foreach (RawImage view in fullViews)
         if (view && view.gameObject.activeInHierarchy)
            return true;
      return false;
   }

   void LateUpdate ()
	{
		if (!Visible)
			return;
		// Head views alone do not keep the model animating; at least one full view must be active
		// in the hierarchy.
		bool animating = AnimationEnabled && FullPortraitVisible();
		if (animating && Time.unscaledTime >= nextAnimation)
		{
         animation.SetEmotion(Emotion);
         animation.Pose (Time.unscaledTime - started);
         dirty = true;
         // Poses at 24 fps for textures up to 512 wide, 30 fps otherwise.
         nextAnimation = Time.unscaledTime +
			                (textureWidth <= 512 ? 1f / 24f : 1f / 30f);
		}
		// When animation stops, the model returns once to the pose at time zero.
		if (!animating && wasAnimating) {
			animation.Pose (0);
			dirty = true;
		}
		wasAnimating = animating;
		if (dirty)
			RenderNow ();
	}

	bool wasAnimating;
   public void Rotate (float degrees)
	{
		// Wraps into [-180, 180): 170 plus 20 gives Repeat(370, 360) = 10, minus 180 = -170.
		yaw = Mathf.Repeat (yaw + degrees + 180f, 360f) - 180f;
		dirty = true;
	}

	public void PreviewPose (float time)
	{
		// Turns off animation so LateUpdate does not overwrite the requested pose.
		AnimationEnabled = false;
		wasAnimating = false;
		if (animation)
			animation.Pose (time);
		dirty = true;
	}

   public void RenderNow ()
	{
		if (!Visible || !portraitTarget)
			return;
		// The framing is rebuilt on every render; each later block overrides the ones before it.
		model.transform.localRotation = Quaternion.Euler (0, yaw, 0);
		portraitCamera.transform.localPosition = new Vector3 (0, 1.04f, 5f);
		portraitCamera.transform.LookAt (stage.transform.position + new Vector3 (0, 1.02f, 0));
		portraitCamera.orthographicSize = 1.1f;
		if (ModelResource == "MenuCapybara/Honeybear") {
			Bounds imported = CharacterRenderer.sharedMesh.bounds;
			// Makes the half-height big enough for the mesh width: width 1.8 at aspect 768/1152
			// gives 0.9 / 0.667 + 0.08 ≈ 1.43.
			portraitCamera.orthographicSize = Mathf.Max (1.1f, imported.size.x * .5f / (textureWidth / (float)textureHeight) + .08f);
		}
		if (ModelResource == "MenuCapybara/Honeybear" && fullViews.Count > 1) {
			portraitCamera.orthographic = false;
			portraitCamera.fieldOfView = 30;
			portraitCamera.aspect = textureWidth / (float) textureHeight;
			portraitCamera.transform.localPosition = new Vector3 (0, 1.4f, 3.2f);
			portraitCamera.transform.LookAt (stage.transform.position + new Vector3 (0, 1.35f, 0));
		}
		if (UpperBodyPortrait) {
			portraitCamera.orthographic = true;
			portraitCamera.orthographicSize = 1f;
			portraitCamera.aspect = textureWidth / (float)textureHeight;
			portraitCamera.transform.localPosition = new Vector3(0, 1.55f, 5f);
			portraitCamera.transform.LookAt(stage.transform.position + new Vector3(0, 1.55f, 0));
		}
		// The target is set only for this render and cleared afterwards.
		portraitCamera.targetTexture = portraitTarget;
		portraitCamera.Render ();
		renderCount++;
		portraitCamera.targetTexture = null;
		dirty = false;
	}

	void ReleaseTargets ()
	{
      if (portraitTarget)
		{
         portraitTarget.Release ();
         Destroy (portraitTarget);
         portraitTarget = null;
      }
		// Marks dirty so a recreated texture gets drawn before it is shown.
		dirty = true;
	}

	void OnDestroy ()
	{
		ReleaseTargets ();
		if (coat)
			Destroy (coat);
		// The stage was marked DontDestroyOnLoad, so it is destroyed here explicitly.
		if (stage)
			Destroy (stage);
	}
}

public sealed class StudyMenuCapybaraDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
{
	public StudyMenuCapybaraPreview Preview;

   public void OnDrag (UnityEngine.EventSystems.PointerEventData data)
	{
		// A quarter degree per dragged pixel; the sign is flipped relative to the pointer's x
		// motion.
		if (Preview)
			Preview.Rotate (-data.delta.x * .25f);
	}
}
