/*
 * Loads a picture from a URL, or a placeholder when the download fails, and filters it in square
 * slices on worker threads, at most one per processor. FilterImage queues every slice and starts
 * the first workers. Each worker writes its slice into the shared FinalTexturePixels array and
 * posts its NewThreadData to ThreadCallbacks under a lock. Update then handles one posted entry
 * per frame on the main thread: it uploads the pixels, hides that worker's indicator and hands the
 * same ID the next queued slice. LoadImage must finish before filtering, since the pixel arrays
 * and TextureResolution come from it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ImageFilterMode stores these as ints, so a value of 5 reaching WrapperFilterMode selects the hue
/// rotation; NONE makes workers write nothing.
/// </summary>
public enum FilterImageMode {
	NONE = 0,
	INVERT = 1,
	INVERT_WITH_ALPHA = 2,
	SQUARE = 3,
	SQUARE_WITH_ALPHA = 4,
	HUE = 5
}

/// <summary>
/// Carries one slice to a worker and back through ThreadCallbacks; ThreadID picks the indicator and
/// is reused for that worker's next slice.
/// </summary>
[System.Serializable]
public class NewThreadData {
	public byte ThreadID;
	public Rect SliceRect;

	public NewThreadData(byte t, Rect r) {
		ThreadID = t;
		SliceRect = r;
	}
}

[System.Serializable]
public class ThreadingScript : MonoBehaviour {
	public Transform OptionsPanelTransform;

	public Transform FinalTextureTransform;
	public Transform CanvasTransform;

	public Text LabelSliceResolution;
	public Text LabelHueOffset;
	public Slider SliderHueOffset;
	public Toggle ToggleRealtime;

	public Transform ActiveThreadSpritePrefab;
	public Texture2D Error404Texture;

	string ImageURL;
	Vector2 TextureResolution;
	/// <summary>
	/// Side length in pixels of each square slice; slices on the right and top edges are cropped to
	/// fit.
	/// </summary>
	int SliceResolution;
	int ImageFilterMode;
	float HueOffset;
	bool RealtimeMode;
	bool DebugMode;

	Texture2D OriginalTexture;
	/// <summary>
	/// Hue mode reads these untouched source pixels, so each offset applies to the original rather
	/// than to the last result.
	/// </summary>
	Color32[] OriginalTexturePixels;
	Texture2D FinalTexture;
	/// <summary>
	/// Invert and square rewrite these in place, so their effects stack across runs: inverting
	/// twice restores the picture.
	/// </summary>
	Color32[] FinalTexturePixels;

	byte ProcessorsCount;
	List<Rect> SlicesQueue;

	List<Thread> Threads;
	/// <summary>
	/// Workers add entries under a lock while the main thread reads and removes them.
	/// </summary>
	List<NewThreadData> ThreadCallbacks;
	Transform[] ActiveThreadsTransforms;
	/// <summary>
	/// Accumulates frame time from FilterImage until Pause is set, once a worker finishes with no
	/// slice left in the queue.
	/// </summary>
	public float TimeTaken;
	public bool Pause;
	float TargetSize;
	float[] HueOffsetArray;

	public virtual void Start() {
		ImageURL = "http://images.example/sample.jpg";
		TextureResolution = Vector2.zero;
		SliceResolution = 30;
		ImageFilterMode = (int)FilterImageMode.NONE;
		HueOffset = 0f;
		RealtimeMode = false;
		DebugMode = true;
		TargetSize = 1f;

		ProcessorsCount = (byte)SystemInfo.processorCount;
		ActiveThreadsTransforms = new Transform[ProcessorsCount];
		SlicesQueue = new List<Rect>();
		Threads = new List<Thread>();
		ThreadCallbacks = new List<NewThreadData>();

		// One indicator per processor, hidden until StartThread shows it in debug mode.
		for (var a = 0 ; a < ProcessorsCount ; a ++) {
			var new_atransform = Instantiate(ActiveThreadSpritePrefab);
			new_atransform.name = string.Format("AT{0}", a);
			ActiveThreadsTransforms[a] = new_atransform;
			new_atransform.SetParent(FinalTextureTransform);
			new_atransform.gameObject.SetActive(false);
		}
	}

	public virtual void Update() {
		if (Input.GetKeyDown(KeyCode.O)) OptionsPanelTransform.gameObject.SetActive(!OptionsPanelTransform.gameObject.activeSelf);
		if (Input.GetKeyDown(KeyCode.S)) SaveImage();

		// Each scrolling frame zooms by ten percent in or out, kept between 0.25 and 10.
		if (Input.GetAxis("Mouse ScrollWheel") > 0) TargetSize *= 1.1f;
		else if (Input.GetAxis("Mouse ScrollWheel") < 0) TargetSize *= 0.9f;

		TargetSize = Mathf.Clamp(TargetSize, 0.25f, 10f);
		// Eases toward the target; at 60 frames per second this closes about 8% of the remaining
		// gap each frame.
		FinalTextureTransform.localScale = Vector3.Lerp(FinalTextureTransform.localScale, new Vector3(TargetSize, TargetSize, 1f), 5f * Time.deltaTime);

		// Only one finished slice is handled per frame, so several finishing together are shown
		// over several frames.
		if (ThreadCallbacks.Count > 0) ParseThreadCallback();
		if (!Pause) TimeTaken += Time.deltaTime;
	}

#region LoadingImage routines

	public virtual IEnumerator LoadImage() {
		// A run in flight would go on filtering into the new picture's pixels with the old sizes.
		WrapperStop();
		FinalTextureTransform.gameObject.SetActive(false);
		Destroy(FinalTexture);
		Destroy(OriginalTexture);

		if (!string.IsNullOrEmpty(ImageURL)) {
			var www = new WWW(ImageURL);
			yield return www;

			if (string.IsNullOrEmpty(www.error)) {
				OriginalTexture = www.texture;
				FinalTexture = www.texture;
				TextureResolution = new Vector2(FinalTexture.width, FinalTexture.height);
			}
			else LoadPlaceholderImage();
		}
		else LoadPlaceholderImage();

		// Point filtering keeps texels sharp when zoomed in.
		FinalTexture.wrapMode = TextureWrapMode.Clamp;
		FinalTexture.filterMode = FilterMode.Point;

		// Filters work on these arrays; the texture only sees the results when ParseThreadCallback
		// uploads them.
		OriginalTexturePixels = OriginalTexture.GetPixels32();
		FinalTexturePixels = FinalTexture.GetPixels32();

		FinalTextureTransform.GetComponent<RawImage>().texture = FinalTexture;
		((RectTransform)FinalTextureTransform).sizeDelta = TextureResolution;

		FinalTextureTransform.gameObject.SetActive(true);
		// Later siblings draw on top, so the indicators stay over the image.
		for (var a = 0 ; a < ProcessorsCount ; a ++) ActiveThreadsTransforms[a].SetAsLastSibling();
	}

	public virtual void LoadPlaceholderImage() {
		// The 4x4 size is replaced by the decoded PNG's size, which TextureResolution then takes.
		OriginalTexture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
		OriginalTexture.LoadImage(Error404Texture.EncodeToPNG());

		FinalTexture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
		FinalTexture.LoadImage(Error404Texture.EncodeToPNG());

		TextureResolution = new Vector2(OriginalTexture.width, OriginalTexture.height);
	}

#endregion

#region Core routines

	public virtual void FilterImage() {
		// Built here in realtime mode too, as Filter may be pressed before the hue slider moves.
		if (ImageFilterMode == (int)FilterImageMode.HUE) CreateHueArray((int)HueOffset);

		TimeTaken = 0f;
		Pause = false;

		for (var a = 0 ; a < ProcessorsCount ; a ++) ((RectTransform)ActiveThreadsTransforms[a]).sizeDelta = new Vector2(SliceResolution, SliceResolution);
		// Example: a 100x70 image with 30px slices gives 4 columns and 3 rows, 12 slices.
		var slice_count = new Vector2(Mathf.Ceil(TextureResolution.x / SliceResolution), Mathf.Ceil(TextureResolution.y / SliceResolution));

		for (var a = 0 ; a < slice_count.y ; a ++) {
			for (var b = 0 ; b < slice_count.x ; b ++) {
				// In that example the last column is 100 - 90 = 10 pixels wide, and the top row 10
				// pixels high.
				var width = (int)((b + 1) * SliceResolution > TextureResolution.x ? TextureResolution.x - (b * SliceResolution) : SliceResolution);
				var height = (int)((a + 1) * SliceResolution > TextureResolution.y ? TextureResolution.y - (a * SliceResolution) : SliceResolution);
				SlicesQueue.Add(new Rect(b * SliceResolution, a * SliceResolution, width, height));
			}
		}

		// With 12 slices and 8 processors, 8 workers start and 4 slices wait in the queue.
		var thread_count = (int)Mathf.Min(slice_count.x * slice_count.y, ProcessorsCount);
		for (var a = 0 ; a < thread_count ; a ++) StartThread((byte)a); 
	}

	public virtual void StartThread(byte threadID) {
		// Takes the oldest slice; callers start a worker only while a slice is queued.
		var new_rect = SlicesQueue[0];
		SlicesQueue.RemoveAt(0);

		var new_thread_data = new NewThreadData(threadID, new_rect);
		var new_thread = new Thread(obj => ThreadFunction((NewThreadData)obj));
		Threads.Add(new_thread);
		new_thread.Start(new_thread_data);

		if (DebugMode) {
			// Positions the indicator relative to the image centre: a slice at (30,0) in 100x70
			// goes to (-20,-35).
			var new_pos_x = (int)(new_rect.x - TextureResolution.x / 2);
			var new_pos_y = (int)(new_rect.y - TextureResolution.y / 2);

			ActiveThreadsTransforms[threadID].localPosition = new Vector3(new_pos_x, new_pos_y - 0.5f, 0f);
			((RectTransform)ActiveThreadsTransforms[threadID]).sizeDelta = new Vector2(new_rect.width, new_rect.height);
			ActiveThreadsTransforms[threadID].gameObject.SetActive(true);
		}
	}

	public virtual void ThreadFunction(NewThreadData data) {
		for (var a = (int)data.SliceRect.y ; a < (int)(data.SliceRect.y + data.SliceRect.height) ; a ++) {
			for (var b = (int)data.SliceRect.x ; b < (int)(data.SliceRect.x + data.SliceRect.width) ; b ++) {
				// Row-major index: in a 100-wide image, pixel (5,2) is at 2 * 100 + 5 = 205.
				var index = (int)(a * TextureResolution.x + b);

				if (ImageFilterMode == (int)FilterImageMode.INVERT) FinalTexturePixels[index] = InvertPixel32(FinalTexturePixels[index], false);
				else if (ImageFilterMode == (int)FilterImageMode.INVERT_WITH_ALPHA) FinalTexturePixels[index] = InvertPixel32(FinalTexturePixels[index], true);

				else if (ImageFilterMode == (int)FilterImageMode.SQUARE) FinalTexturePixels[index] = SquarePixel32(FinalTexturePixels[index], false);
				else if (ImageFilterMode == (int)FilterImageMode.SQUARE_WITH_ALPHA) FinalTexturePixels[index] = SquarePixel32(FinalTexturePixels[index], true);

				else if (ImageFilterMode == (int)FilterImageMode.HUE) FinalTexturePixels[index] = HuePixel32(OriginalTexturePixels[index], (int)HueOffset);
			}
		}
		// Posted only after the whole slice is written, so the upload that follows includes it.
		lock (ThreadCallbacks) ThreadCallbacks.Add(data);
	}

	public virtual void ParseThreadCallback() {
		NewThreadData callback;
		lock (ThreadCallbacks) callback = ThreadCallbacks[0];
		// Uploads the whole array, so slices other workers have written so far appear too.
		FinalTexture.SetPixels32(FinalTexturePixels);
		FinalTexture.Apply();

		lock (ThreadCallbacks) ThreadCallbacks.RemoveAt(0);
		// One Threads entry is dropped per handled entry, matching one added per StartThread.
		Threads.RemoveAt(0);
		ActiveThreadsTransforms[callback.ThreadID].gameObject.SetActive(false);
		// Reuses the finished ID so each indicator belongs to at most one running slice.
		if (SlicesQueue.Count > 0) StartThread(callback.ThreadID);
		else Pause = true;
	}

#endregion

#region Additional routines

	/// <summary>
	/// Keeps alpha opaque; a channel of 200 becomes 55.
	/// </summary>
	public virtual Color32 InvertPixel32(Color32 pixel) {
		return new Color32((byte)(255 - pixel.r), (byte)(255 - pixel.g), (byte)(255 - pixel.b), 255);
	}

	/// <summary>
	/// Darkens midtones while 0 and 255 stay put: 128 becomes 64.
	/// </summary>
	public virtual Color32 SquarePixel32(Color32 pixel) {
		var r = pixel.r / 255f;
		var g = pixel.g / 255f;
		var b = pixel.b / 255f;
		return new Color32((byte)(r * r * 255), (byte)(g * g * 255), (byte)(b * b * 255), 255);
	}

	/// <summary>
	/// With alpha true, alpha 200 becomes 55; otherwise alpha is 255.
	/// </summary>
	public virtual Color32 InvertPixel32(Color32 pixel, bool alpha) {
		return new Color32((byte)(255 - pixel.r), (byte)(255 - pixel.g), (byte)(255 - pixel.b), (byte)(alpha ? 255 - pixel.a : 255));
	}

	public virtual Color32 SquarePixel32(Color32 pixel, bool alpha) {
		var r = pixel.r / 255f;
		var g = pixel.g / 255f;
		var b = pixel.b / 255f;
		var a = pixel.a / 255f;
		return new Color32((byte)(r * r * 255), (byte)(g * g * 255), (byte)(b * b * 255), (byte)(alpha ? a * a * 255 : 255));
	}

	/// <summary>
	/// Mixes the channels with the three weights in rotating order, clamps each result to 0..255
	/// since weights can be negative or sums exceed 255, and keeps alpha.
	/// </summary>
	public virtual Color32 HuePixel32(Color32 pixel, int offset) {
		var newpixel = new Color32();
		var r = pixel.r * HueOffsetArray[0] + pixel.g * HueOffsetArray[1] + pixel.b * HueOffsetArray[2];
        var g = pixel.r * HueOffsetArray[2] + pixel.g * HueOffsetArray[0] + pixel.b * HueOffsetArray[1];
        var b = pixel.r * HueOffsetArray[1] + pixel.g * HueOffsetArray[2] + pixel.b * HueOffsetArray[0];
		newpixel.r = (byte)Mathf.Clamp(r,0,255);
        newpixel.g = (byte)Mathf.Clamp(g,0,255);
        newpixel.b = (byte)Mathf.Clamp(b,0,255);
        newpixel.a = pixel.a;
        return newpixel;
    }

	/// <summary>
	/// Builds the weights for rotating hue by offset degrees. Example: offset 0 gives weights 1, 0,
	/// 0, leaving pixels unchanged.
	/// </summary>
	public virtual void CreateHueArray(int offset) {
        // At 120 degrees cos is -0.5 and sin about 0.866, giving weights 0, 0, 1: pure red
        // (255,0,0) becomes green (0,255,0).
        var cos_val = Mathf.Cos(offset * Mathf.Deg2Rad);
        var sin_val = Mathf.Sin(offset * Mathf.Deg2Rad);
        var third_value = 1f/3f;
        var axis_component = 1f/Mathf.Sqrt(3);
        var axis_part = (1f - cos_val) * third_value;
        var cross_part = axis_component * sin_val;

        HueOffsetArray = new float[3];
        HueOffsetArray[0] = axis_part + cos_val;
        HueOffsetArray[1] = axis_part - cross_part;
        HueOffsetArray[2] = axis_part + cross_part;
	}

#endregion

#region Event Handlers

	public virtual void WrapperSetImageURL(string text) { ImageURL = text; }

	public virtual void WrapperLoadImage() { StartCoroutine(LoadImage()); }

	/// <summary>
	/// Hue slider, label and realtime toggle show only in hue mode.
	/// </summary>
	public virtual void WrapperFilterMode(int value) { 
		ImageFilterMode = value;
		SliderHueOffset.gameObject.SetActive(value == (int)FilterImageMode.HUE);
		LabelHueOffset.gameObject.SetActive(value == (int)FilterImageMode.HUE);
		ToggleRealtime.gameObject.SetActive(value == (int)FilterImageMode.HUE);
	}

	public virtual void WrapperSliceResolution(float value) { 
		// Slider value scales 30px: a value of 2 gives 60px slices.
		SliceResolution = (int)(30 * value);
		LabelSliceResolution.text = string.Format("Slice Resolution: {0}px", (int)(30 * value));
	}

	public virtual void WrapperHueOffset(float value) {
		HueOffset = value;
		LabelHueOffset.text = string.Format("Hue Offset: {0}deg", (int)value);

		if (RealtimeMode) {
			// The new offset replaces the run in flight rather than adding workers beside it.
			WrapperStop();
			CreateHueArray((int)HueOffset);
			FilterImage();
		}
	}

	public virtual void WrapperRealtimeMode(bool value) { RealtimeMode = value; }

	public virtual void WrapperDebugMode(bool value) { DebugMode = value; }

	public virtual void WrapperFilterImage() { FilterImage(); }

	public virtual void WrapperStop() {
		// Emptied first so draining callbacks below starts no new workers.
		SlicesQueue.Clear();
		for (var a = 0 ; a < Threads.Count ; a ++) Threads[a].Abort();
		// Once the aborts land, slices that ended are still shown and the aborted workers leave no
		// entry, indicator or running timer behind.
		for (var a = 0 ; a < Threads.Count ; a ++) Threads[a].Join();
		while (ThreadCallbacks.Count > 0) ParseThreadCallback();
		Threads.Clear();
		for (var a = 0 ; a < ProcessorsCount ; a ++) ActiveThreadsTransforms[a].gameObject.SetActive(false);
		Pause = true;
	}

	public virtual void WrapperSave() { SaveImage(); }

	public virtual void SaveImage() {
		// Overwrites image.png in the project data folder on each save.
		var path = string.Format("{0}/image.png", Application.dataPath);
		var bytes = FinalTexture.EncodeToPNG();
		if (bytes != null) System.IO.File.WriteAllBytes(path, bytes);
	}

#endregion
}
