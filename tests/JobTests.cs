/*
 * Tests drive the viewer scene one frame at a time, writing keys and the scroll wheel into Input
 * before each Scene.Frame call. Pictures are generated in memory, written to a temporary PNG and
 * loaded through the viewer's wrapper methods; filters are then run and the displayed texture's
 * pixels are checked. A filter is chosen with WrapperFilterMode before WrapperFilterImage, and
 * Settle then runs frames until the work is done. Each test gets its own Scene.
 */
using System;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests {
	readonly Scene Scene = new Scene();

	/// <summary>
	/// The key is set before the frame runs, so that frame is the one that sees it.
	/// </summary>
	void Press(KeyCode key) {
		Input.KeyDown = key;
		Scene.Frame();
	}

	void Scroll(float value) {
		Input.ScrollWheel = value;
		Scene.Frame();
	}

	// A picture whose top row is red and the rest (10, 20, 30, 200), written top row first as
	// image files hold it.
	void Load(int width, int height) {
		// Four bytes per pixel in RGBA order; pixel index a is top row while a < width, so for
		// width 70 pixels 0 to 69 are red.
		var data = new byte[width * height * 4];
		for (var a = 0 ; a < width * height ; a ++) {
			var top = a < width;
			data[a * 4] = (byte)(top ? 255 : 10);
			data[a * 4 + 1] = (byte)(top ? 0 : 20);
			data[a * 4 + 2] = (byte)(top ? 0 : 30);
			data[a * 4 + 3] = (byte)(top ? 255 : 200);
		}
		// A fresh name per call keeps pictures from different loads or tests from colliding; the
		// path is passed on as a file URI.
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
		using (var file = File.Create(path)) new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
		Scene.Viewer.WrapperSetImageURL(new Uri(path).AbsoluteUri);
		Scene.Viewer.WrapperLoadImage();
	}

	void Filter(int mode) {
		Scene.Viewer.WrapperFilterMode(mode);
		Scene.Viewer.WrapperFilterImage();
		Settle();
	}

	// Runs frames until the queue is dry and no slice runs, with a bound.
	void Settle() {
		// Done means Viewer.Pause is true and no indicators are shown; after 600 frames the loop
		// gives up.
		for (var a = 0 ; a < 600 && !(Scene.Viewer.Pause && Scene.IndicatorsShown() == 0) ; a ++) Scene.Frame();
	}

	// Texture pixels run bottom row first, so the picture's top row comes last.
	Color32[] Shown() { return Scene.Viewer.FinalTextureTransform.GetComponent<RawImage>().texture.GetPixels32(); }

	/// <summary>
	/// Allows a rounding error of up to 2 in each channel after the hue shift.
	/// </summary>
	static bool Green(Color32 pixel) { return pixel.r < 2 && pixel.g > 253 && pixel.b < 2; }

	[Fact]
	public void ArrowsShowOneSlideAtATimeHeldAtBothEnds() {
		var keys = new[] { KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow, KeyCode.UpArrow, KeyCode.LeftArrow };
		// Starting at slide 0 of three: Right gives 1, Down 2, Right stays at 2, Left 1, Up 0,
		// Left stays at 0.
		var slides = new[] { 1, 2, 2, 1, 0, 0 };
		for (var a = 0 ; a < keys.Length ; a ++) {
			Press(keys[a]);
			Assert.Equal(slides[a], Scene.Presentation.CurrentSlideIndex);
			// Exactly the current slide is active; the other two are inactive.
			Assert.Equal(Enumerable.Range(0, 3).Select(b => b == slides[a]), Scene.Presentation.Slides.Select(b => b.activeSelf));
		}
	}

	[Fact]
	public void LoadShowsThePictureUprightAtItsSizeOrElseThePlaceholder() {
		var picture = (RectTransform)Scene.Viewer.FinalTextureTransform;
		// A new picture ends the filter still running on the one before.
		Load(30 * (SystemInfo.processorCount + 1), 30);
		Scene.Viewer.WrapperFilterMode((int)FilterImageMode.INVERT);
		Scene.Viewer.WrapperFilterImage();
		Load(70, 50);
		Settle();
		Assert.True(picture.gameObject.activeSelf);
		Assert.Equal(new Vector2(70f, 50f), picture.sizeDelta);
		// The first 70 * 49 texture pixels are the 49 grey rows, unchanged because the second load
		// ended the invert; the last pixel is from the red top row.
		Assert.All(Shown().Take(70 * 49), a => Assert.Equal(new Color32(10, 20, 30, 200), a));
		Assert.Equal(new Color32(255, 0, 0, 255), Shown().Last());

		// An empty URL and a missing file both leave the 64 by 64 placeholder.
		foreach (var url in new[] { "", "file:///missing/picture.png" }) {
			Scene.Viewer.WrapperSetImageURL(url);
			Scene.Viewer.WrapperLoadImage();
			Assert.Equal(new Vector2(64f, 64f), picture.sizeDelta);
			Assert.Equal(64 * 64, Shown().Length);
		}
	}

	[Fact]
	public void InvertFiltersEveryPixelOfAPictureThatIsNoMultipleOfTheSlice() {
		Load(70, 50);
		Filter((int)FilterImageMode.INVERT);
		// Invert gives 255 - 10 = 245, 255 - 20 = 235 and 255 - 30 = 225, with alpha set to 255
		// rather than 200 inverted; the red top row becomes (0, 255, 255).
		Assert.All(Shown().Take(70 * 49), a => Assert.Equal(new Color32(245, 235, 225, 255), a));
		Assert.All(Shown().Skip(70 * 49), a => Assert.Equal(new Color32(0, 255, 255, 255), a));
	}

	[Theory]
	[InlineData(FilterImageMode.INVERT_WITH_ALPHA, 55)]
	[InlineData(FilterImageMode.SQUARE, 255)]
	[InlineData(FilterImageMode.SQUARE_WITH_ALPHA, 156)]
	public void OnlyTheAlphaVariantsChangeAlpha(FilterImageMode mode, byte alpha) {
		Load(70, 50);
		Filter((int)mode);
		Assert.Equal(alpha, Shown()[0].a);
	}

	[Fact]
	public void HueZeroKeepsColoursAndHue120TurnsRedToGreen() {
		Load(70, 50);
		Scene.Viewer.WrapperHueOffset(0f);
		Filter((int)FilterImageMode.HUE);
		Assert.Equal(new Color32(10, 20, 30, 200), Shown()[0]);

		Scene.Viewer.WrapperHueOffset(120f);
		Filter((int)FilterImageMode.HUE);
		// The last pixel is from the red top row.
		Assert.True(Green(Shown().Last()));
	}

	[Fact]
	public void OptionsShowTheHueControlsSetTheSliceAndFilterAgainInRealtime() {
		var viewer = Scene.Viewer;
		var hueControls = new Component[] { viewer.SliderHueOffset, viewer.LabelHueOffset, viewer.ToggleRealtime };
		viewer.WrapperFilterMode((int)FilterImageMode.HUE);
		Assert.All(hueControls, a => Assert.True(a.gameObject.activeSelf));
		viewer.WrapperFilterMode((int)FilterImageMode.INVERT);
		Assert.All(hueControls, a => Assert.False(a.gameObject.activeSelf));

		Load(70, 50);
		viewer.WrapperSliceResolution(2f);
		Assert.Equal("Slice Resolution: 60px", viewer.LabelSliceResolution.text);
		viewer.WrapperFilterImage();
		// After filtering starts, some active child of the picture is 60 wide, matching the slice
		// label.
		Assert.Contains(viewer.FinalTextureTransform.Cast<RectTransform>(), a => a.gameObject.activeSelf && a.sizeDelta.x == 60f);
		Settle();

		// The offset set before realtime mode is on is used by Filter in it; then the slider is
		// dragged twice while slices are still queued.
		Load(60 * 8 * SystemInfo.processorCount, 60);
		viewer.WrapperFilterMode((int)FilterImageMode.HUE);
		viewer.WrapperHueOffset(120f);
		viewer.WrapperRealtimeMode(true);
		viewer.WrapperFilterImage();
		Settle();
		Assert.True(Green(Shown().Last()));
		viewer.WrapperHueOffset(60f);
		viewer.WrapperHueOffset(120f);
		Assert.Equal("Hue Offset: 120deg", viewer.LabelHueOffset.text);
		// Each drag replaces the run in flight, so the queue holds one run's slices at most.
		var frames = 0;
		for (; frames < 600 && !viewer.Pause ; frames ++) Scene.Frame();
		// The upper bound tests that the queue holds at most one run's slices after the two drags.
		Assert.InRange(frames, 1, 10 * SystemInfo.processorCount);
		Settle();
		Assert.True(Green(Shown().Last()));

		viewer.WrapperDebugMode(false);
		viewer.WrapperFilterImage();
		// With debug mode off, filtering shows no indicators.
		Assert.Equal(0, Scene.IndicatorsShown());
	}

	[Fact]
	public void StopLeavesTheQueuedLastTileUnfiltered() {
		// One tile more than there are workers, so the last waits in the queue.
		Load(30 * (SystemInfo.processorCount + 1), 30);
		Scene.Viewer.WrapperFilterMode((int)FilterImageMode.INVERT);
		Scene.Viewer.WrapperFilterImage();
		Scene.Viewer.WrapperStop();
		// Aborted workers never report back, so a fixed number of frames passes.
		for (var a = 0 ; a < 60 ; a ++) Scene.Frame();
		// The top-right pixel lies in the last tile, so it stays red.
		Assert.Equal(new Color32(255, 0, 0, 255), Shown().Last());
	}

	[Fact]
	public void SSavesTheFilteredPictureAsImagePngInTheCurrentDirectory() {
		// Deleted first so that a file left by an earlier run cannot pass the test.
		File.Delete("image.png");
		Load(70, 50);
		Filter((int)FilterImageMode.INVERT);
		Press(KeyCode.S);
		var saved = ImageResult.FromMemory(File.ReadAllBytes("image.png"), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
		Assert.Equal(new[] { 70, 50 }, new[] { saved.Width, saved.Height });
		// Image files hold the top row first, so the first pixel is the inverted red.
		Assert.Equal(new byte[] { 0, 255, 255, 255 }, saved.Data.Take(4));
	}

	[Fact]
	public void OShowsAndHidesTheOptionsPanel() {
		var panel = Scene.Viewer.OptionsPanelTransform.gameObject;
		// The panel starts out shown, so the first press hides it.
		Press(KeyCode.O);
		Assert.False(panel.activeSelf);
		Press(KeyCode.O);
		Assert.True(panel.activeSelf);
	}

	[Fact]
	public void TheWheelZoomsSmoothlyBetweenAQuarterAndTenTimes() {
		var picture = Scene.Viewer.FinalTextureTransform;
		Scroll(1f);
		// One wheel step raises the scale only a little, and later steps stop at the tenfold and
		// quarter limits.
		Assert.InRange(picture.localScale.x, 1.0001f, 1.09f);
		for (var a = 0 ; a < 100 ; a ++) Scroll(1f);
		Assert.InRange(picture.localScale.x, 9f, 10f);
		for (var a = 0 ; a < 100 ; a ++) Scroll(-1f);
		Assert.InRange(picture.localScale.x, 0.25f, 0.3f);
	}
}
