/*
 * Steps through an array of slide objects with the arrow keys, showing the slide at the current
 * index and hiding the one shown before it.
 */
using UnityEngine;

[System.Serializable]
public class PresentationManagerScript : MonoBehaviour 
{
	public GameObject[] Slides;
	
	public int CurrentSlideIndex;
	public int LastSlideIndex;
	
	public void Start () 
	{
		CurrentSlideIndex = 0;
		LastSlideIndex = 0;
	}
	
	public void Update () 
	{
		if (Input.GetKeyDown (KeyCode.DownArrow) ||
		    Input.GetKeyDown (KeyCode.RightArrow))
		{
			CurrentSlideIndex ++;
		}
		if (Input.GetKeyDown (KeyCode.UpArrow) ||
		    Input.GetKeyDown (KeyCode.LeftArrow))
		{
			CurrentSlideIndex --;
		}
		
		// Keeps the index inside the array, so with 5 slides, pressing Right on slide 4 gives 5,
		// which is clamped back to 4.
		CurrentSlideIndex = Mathf.Clamp (CurrentSlideIndex , 0 , Slides.Length - 1);
		
		if (CurrentSlideIndex != LastSlideIndex)
		{
			Slides[CurrentSlideIndex].SetActive(true);
			Slides[LastSlideIndex].SetActive(false);
			
			// Storing the index lets the next change hide this slide.
			LastSlideIndex = CurrentSlideIndex;
		}
		
	}
}
