// A stand-in for the Unity engine, not the engine: only the members that the two scripts and the
// example call, doing for real the little that the jobs rest on. The host sets input and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine {
	public enum KeyCode { None, UpArrow, DownArrow, RightArrow, LeftArrow, O, S }
	public enum TextureFormat { ARGB32 }
	public enum TextureWrapMode { Clamp }
	public enum FilterMode { Point }

	public struct Vector2 {
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero { get { return new Vector2(0f, 0f); } }
	}

	public struct Vector3 {
		public float x, y, z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
			t = Mathf.Clamp(t, 0f, 1f);
			return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}
	}

	public struct Rect {
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Color32 {
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public static class Mathf {
		public const float Deg2Rad = (float)Math.PI / 180f;

		public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
		public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
	}

	public static class Input {
		// What the host feeds in for the current frame.
		public static KeyCode KeyDown;
		public static float ScrollWheel;

		public static bool GetKeyDown(KeyCode key) { return key == KeyDown; }
		public static float GetAxis(string axisName) { return axisName == "Mouse ScrollWheel" ? ScrollWheel : 0f; }
	}

	public static class Time {
		public static float deltaTime;
	}

	public static class SystemInfo {
		public static int processorCount { get { return Environment.ProcessorCount; } }
	}

	public static class Application {
		public static string dataPath { get { return Environment.CurrentDirectory; } }
	}

	public class Object {
		public string name;

		// The copy gets a GameObject of its own, so each copy is shown and hidden apart.
		public static T Instantiate<T>(T original) where T : Component { return (T)new GameObject().AddComponent(original.GetType()); }

		// Nothing to free by hand here: the garbage collector takes what is no longer used.
		public static void Destroy(Object obj) { }
	}

	public class GameObject : Object {
		readonly List<Component> components = new List<Component>();

		public GameObject() { components.Add(new Transform { gameObject = this }); }

		public bool activeSelf { get; private set; } = true;
		public Transform transform { get { return (Transform)components[0]; } }

		public void SetActive(bool value) { activeSelf = value; }

		public Component AddComponent(Type type) {
			var component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			// A RectTransform takes the plain Transform's place.
			if (component is Transform) components[0] = component;
			else components.Add(component);
			return component;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type) { return components.Find(type.IsInstanceOfType); }
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T>() where T : Component { return (T)gameObject.GetComponent(typeof(T)); }
	}

	public class Transform : Component, IEnumerable {
		readonly List<Transform> children = new List<Transform>();
		Transform parent;
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1f, 1f, 1f);

		public void SetParent(Transform value) {
			parent = value;
			parent.children.Add(this);
		}

		// Children are drawn in order, so the last is drawn on top.
		public void SetAsLastSibling() {
			parent.children.Remove(this);
			parent.children.Add(this);
		}

		public IEnumerator GetEnumerator() { return children.GetEnumerator(); }
	}

	public class RectTransform : Transform {
		public Vector2 sizeDelta;
	}

	public class MonoBehaviour : Component {
		// Nothing here waits between frames, so the routine runs to its end at once.
		public void StartCoroutine(IEnumerator routine) { while (routine.MoveNext()) { } }
	}

	public class Texture2D : Object {
		Color32[] pixels;
		public TextureWrapMode wrapMode;
		public FilterMode filterMode;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		public int width { get; private set; }
		public int height { get; private set; }

		public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
		public void SetPixels32(Color32[] colors) { colors.CopyTo(pixels, 0); }
		// Uploads the pixels to the graphics card in Unity; nothing is drawn here.
		public void Apply() { }

		public bool LoadImage(byte[] data) {
			ImageResult image;
			try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }

			width = image.Width;
			height = image.Height;
			pixels = new Color32[width * height];
			for (var a = 0 ; a < pixels.Length ; a ++) {
				var i = FileIndex(a) * 4;
				pixels[a] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
			}
			return true;
		}

		public byte[] EncodeToPNG() {
			var data = new byte[pixels.Length * 4];
			for (var a = 0 ; a < pixels.Length ; a ++) {
				var pixel = pixels[FileIndex(a)];
				data[a * 4] = pixel.r;
				data[a * 4 + 1] = pixel.g;
				data[a * 4 + 2] = pixel.b;
				data[a * 4 + 3] = pixel.a;
			}
			var stream = new MemoryStream();
			new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
			return stream.ToArray();
		}

		// Image files hold the top row first and textures the bottom row first: the one index maps
		// to the other both ways.
		int FileIndex(int index) { return (height - 1 - index / width) * width + index % width; }
	}

	public class WWW {
		readonly byte[] bytes;

		// Downloads at once, so the coroutine that yields it finds it done.
		public WWW(string url) {
			try {
				using (var client = new WebClient()) bytes = client.DownloadData(url);
			}
			catch (Exception e) { error = e.Message; }
		}

		public string error { get; private set; }
		// A new texture at each read: the script takes one to keep and one to filter.
		public Texture2D texture {
			get {
				var texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
				texture.LoadImage(bytes);
				return texture;
			}
		}
	}
}

namespace UnityEngine.UI {
	public class Text : Component {
		public string text;
	}

	public class Slider : Component { }

	public class Toggle : Component { }

	public class RawImage : Component {
		public Texture2D texture;
	}
}
