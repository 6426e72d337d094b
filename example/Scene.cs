// Plays the Unity engine's part for the two scripts: builds their scene, turns each line of input
// into one frame, and prints what a person would see after it.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the two scripts one input line at a time: Run sets the input, Frame advances time and
/// calls each script's Update, and Status reads back what is visible. Input is static, so Frame
/// clears the key and scroll after both Updates, which keeps one line's input to one frame.
/// </summary>
public class Scene {
	public PresentationManagerScript Presentation;
	public ThreadingScript Viewer;
	/// <summary>
	/// Frame reads this into Time.deltaTime and restarts it, so the first frame's delta also
	/// includes the constructor's setup time.
	/// </summary>
	Stopwatch Clock = Stopwatch.StartNew();

	public Scene() {
		Presentation = new GameObject().AddComponent<PresentationManagerScript>();
		// Of the three slides, only the first starts active.
		Presentation.Slides = new[] { new GameObject(), new GameObject(), new GameObject() };
		Presentation.Slides[1].SetActive(false);
		Presentation.Slides[2].SetActive(false);

		Viewer = new GameObject().AddComponent<ThreadingScript>();
		Viewer.OptionsPanelTransform = new GameObject().transform;
		// This has to be a RectTransform, because Status casts it back to read sizeDelta.
		Viewer.FinalTextureTransform = Add<RectTransform>();
		Viewer.FinalTextureTransform.gameObject.AddComponent<RawImage>();
		Viewer.FinalTextureTransform.gameObject.SetActive(false);
		Viewer.LabelSliceResolution = Add<Text>();
		Viewer.LabelSliceResolution.text = "Slice Resolution: 30px";
		Viewer.LabelHueOffset = Add<Text>();
		Viewer.LabelHueOffset.text = "Hue Offset: 0deg";
		Viewer.SliderHueOffset = Add<Slider>();
		Viewer.ToggleRealtime = Add<Toggle>();
		// The hue controls start hidden, as the first filter mode is none.
		foreach (var control in new Component[] { Viewer.LabelHueOffset, Viewer.SliderHueOffset, Viewer.ToggleRealtime }) control.gameObject.SetActive(false);
		Viewer.ActiveThreadSpritePrefab = Add<RectTransform>();
		// The placeholder's art is missing: a blank texture stands in.
		Viewer.Error404Texture = new Texture2D(64, 64, TextureFormat.ARGB32, false);

		// Start is called once, after every field above is assigned.
		Presentation.Start();
		Viewer.Start();
	}

	static T Add<T>() where T : Component { return new GameObject().AddComponent<T>(); }

	// An exception is printed and the run goes on, as in Unity's console.
	static void Try(Action action) {
		try { action(); }
		catch (Exception e) { Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message); }
	}

	public void Frame() {
		// This is the number of seconds since the previous Frame, for example a little over 0.016
		// after the 16 ms sleep plus the time the Updates took.
		Time.deltaTime = (float)Clock.Elapsed.TotalSeconds;
		Clock.Restart();
		Try(Presentation.Update);
		Try(Viewer.Update);
		// The key is cleared only after both Updates, so both scripts see the same key in the same
		// frame.
		Input.KeyDown = KeyCode.None;
		Input.ScrollWheel = 0f;
		// About 60 frames a second.
		Thread.Sleep(16);
	}

	public void Run(string line) {
		// The line splits at the first space only, so "url a b" keeps "a b" as the value; a word
		// with no value gets "".
		var words = line.Split(new[] { ' ' }, 2);
		var value = words.Length > 1 ? words[1] : "";
		// Every command runs one frame, and "wait 5" adds five more, for six in all.
		var frames = 1;
		// A parse error stops only the command, and the frames still run.
		Try(() => {
			switch (words[0]) {
				case "scroll": Input.ScrollWheel = float.Parse(value); break;
				case "url": Viewer.WrapperSetImageURL(value); break;
				case "load": Viewer.WrapperLoadImage(); break;
				case "mode": Viewer.WrapperFilterMode(int.Parse(value)); break;
				case "slice": Viewer.WrapperSliceResolution(float.Parse(value)); break;
				case "hue": Viewer.WrapperHueOffset(float.Parse(value)); break;
				// Any value other than exactly "on" counts as off.
				case "realtime": Viewer.WrapperRealtimeMode(value == "on"); break;
				case "debug": Viewer.WrapperDebugMode(value == "on"); break;
				case "filter": Viewer.WrapperFilterImage(); break;
				case "stop": Viewer.WrapperStop(); break;
				case "save": Viewer.WrapperSave(); break;
				case "wait": frames += int.Parse(value); break;
				// The whole line is read as a KeyCode name such as "RightArrow"; an unknown name
				// throws, Try prints the error, and the frame runs with no key.
				default: Input.KeyDown = (KeyCode)Enum.Parse(typeof(KeyCode), line); break;
			}
		});
		for (var a = 0 ; a < frames ; a ++) Frame();
	}

	/// <summary>
	/// Only the picture's direct children that are active are counted.
	/// </summary>
	public int IndicatorsShown() { return Viewer.FinalTextureTransform.Cast<Transform>().Count(a => a.gameObject.activeSelf); }

	public string Status() {
		var picture = (RectTransform)Viewer.FinalTextureTransform;
		// Slide numbers are one-based, so if only index 0 is active this yields "1".
		var shownSlides = Enumerable.Range(0, Presentation.Slides.Length).Where(a => Presentation.Slides[a].activeSelf).Select(a => a + 1);
		return string.Format("slide {0} of {1}, shown: {2} | options {3} | picture {4} zoom {5:0.00} | indicators {6} | {7} {8:0.00}s | {9} | {10} | hue controls {11}",
			Presentation.CurrentSlideIndex + 1, Presentation.Slides.Length, string.Join(",", shownSlides),
			Viewer.OptionsPanelTransform.gameObject.activeSelf ? "shown" : "hidden",
			picture.gameObject.activeSelf ? string.Format("{0}x{1}", picture.sizeDelta.x, picture.sizeDelta.y) : "hidden", picture.localScale.x,
			IndicatorsShown(), Viewer.Pause ? "done" : "running", Viewer.TimeTaken,
			Viewer.LabelSliceResolution.text, Viewer.LabelHueOffset.text, Viewer.SliderHueOffset.gameObject.activeSelf ? "shown" : "hidden");
	}

	static void Main() {
		var scene = new Scene();
		string line;
		// Input is read until it ends, and one status line is printed after each line's frames
		// have run.
		while ((line = Console.ReadLine()) != null) {
			scene.Run(line);
			Console.WriteLine(scene.Status());
		}
	}
}
