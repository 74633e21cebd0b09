/*
 * Holds up to Max (10) control colors, each with a checked flag, that define a palette gradient;
 * TPaletteColor keeps its Color and separate red, green and blue bytes in step and stores a
 * position from 0 to 255. Assign pins index 0 to position 0 and the last index to 255, and raises
 * middle entries to at least their nearest checked lower neighbor. Get, GetNext and GetPrevious
 * find checked entries and leave the found index in NextIndex, which the next GetNext or
 * GetPrevious call uses as a floor or ceiling, so callers walk the set in order. Sets persist
 * under a registry key per palette name.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

public class TPaletteColor
{
	public const int MaxPosition = 255;

	public byte Position;

	private byte _Red;
	private byte _Green;
	private byte _Blue;

	private Color _PaletteColor;
	public Color PaletteColor
		{
		get { return _PaletteColor; }
		set 
			{
			_PaletteColor = value; 
			_Red = _PaletteColor.R; 
			_Green = _PaletteColor.G;
			_Blue = _PaletteColor.B;
			}
		}//--- PaletteColor property End ---
	/// <summary>
	/// Setting one channel rebuilds the Color from the three bytes with full alpha, so any alpha
	/// from a Color assigned earlier is dropped.
	/// </summary>
	public byte Red
		{
		get { return _Red; }
		set 
			{ 
			_Red = value; 
			_PaletteColor = Color.FromArgb(_Red, _Green,_Blue);
			}
		}// Red property End
	public byte Green
		{
		get { return _Green; }
		set 
			{ 
			_Green = value; 
			_PaletteColor = Color.FromArgb(_Red, _Green, _Blue);
			}
		}// Green property End
	public byte Blue
		{
		get { return _Blue; }
		set 
			{ 
			_Blue = value; 
			_PaletteColor = Color.FromArgb(_Red, _Green, _Blue);
			}
		}// Blue property End
	public TPaletteColor() : this (Color.FromArgb(0,0,0), 0)
		{
		}// TPaletteColor() Constructor End
	public TPaletteColor(Color InPaletteColor, byte InPosition)
		{
		PaletteColor = InPaletteColor;
		Position = InPosition;
		}// Constructor End
}//--- TPaletteColor Class End ---

public class TPaletteColors 
{
    public const int Max = 10;


    private TPaletteColor[] _PaletteColors ;
    private bool[] _PaletteStates;

    public int NextIndex;

	public TPaletteColors()
		{
		_PaletteColors = new TPaletteColor[Max];
        _PaletteStates = new bool[Max];
        
        NextIndex = 0;

		Clear();
		}//--- Constructor End ---

    /// <summary>
    /// Index is clamped to 0..Max-1, so 15 becomes 9. A middle entry below its nearest checked
    /// lower entry is raised to that position; with index 2 checked at 120, assigning index 4 at 80
    /// stores it at 120. Higher neighbors are not compared. The caller's object is stored, and its
    /// Position may be changed.
    /// </summary>
    public void Assign(TPaletteColor PaletteColor, int Index) 
    	{
    	// corrent index:
    	if (Index >= TPaletteColors.Max)
    		Index = TPaletteColors.Max - 1;
    		
		if (Index < 0)
			Index = 0;

		// put in right position
    	// by next rule: the first element - PaletteColor[0] - White,
		// the last element - PaletteColor[Max-1] - Black,
		// all other - by position from the first to the last.
    	if (Index == 0)
			PaletteColor.Position = 0;
    	else
    	if (Index == TPaletteColors.Max - 1)
			PaletteColor.Position = 255;
    	else	// if index in range 1 .. Max-2
    		{
    		// find nearest checked index lower than 'Index' 
    		for (int i = (Index - 1); i >= 0; i--)
    			{
    			// found!
	    	 	if (_PaletteStates[i])
		   			{
		   			// switch position if new one less than prev
		   			if (_PaletteColors[i].Position > PaletteColor.Position)
		   				PaletteColor.Position = _PaletteColors[i].Position;
	    			break;
	    			}//---if End ---
	    		}//---for i End ---
    		}//---else (Index) End ---
    		
    	// set state as checked
    	_PaletteStates[Index] = true;
    	
    	// assign the new element
    	_PaletteColors[Index] = PaletteColor;
    	
    	}//---Assign() End ---

    /// <summary>
    /// Only the flag is cleared; the stored object stays, and an index of Max or more throws.
    /// </summary>
    public void Uncheck(byte Index)
		{
		_PaletteStates[Index] = false;
		}//--- Uncheck() ---

    /// <summary>
    /// Searches outward from Index one step at a time in both directions, preferring the lower side
    /// on a tie; with only 3 and 7 checked, Get(5) reaches 3 and 7 together and returns entry 3.
    /// Returns null for an out-of-range index or when nothing is checked.
    /// </summary>
    public TPaletteColor Get(int Index)
    	{
    	if ((Index < TPaletteColors.Max)&&(Index >= 0))
    		{
    		int i, j;
    		i = j = Index;

			while ((!_PaletteStates[i]) && (!_PaletteStates[j]))
				{
				if (i == 0 && j == TPaletteColors.Max - 1)
					{
					break;
					}//---If End ---
				if (i > 0)	i--;
				if (j < (TPaletteColors.Max - 1))	j++;
				}//---While End ---
				
			if (_PaletteStates[i])
				{
				NextIndex = i;
				return _PaletteColors[i];
				}
			else
			if (_PaletteStates[j])
				{
				NextIndex = j;
				return _PaletteColors[j];
				}
			else
				return null;
			}
		else
			return null;
    	}//--- Get() End ---

    public TPaletteColor GetForce(int Index)
    	{
    	if ((Index < TPaletteColors.Max)&&(Index >= 0))
    		{
    		return _PaletteColors[Index];
    		}
		else
			return null;
    	}//--- GetForce() End ---

    /// <summary>
    /// The search begins after the larger of Index and the NextIndex left by the previous call, so
    /// the result depends on that earlier call. Returns null, leaving NextIndex unchanged, from the
    /// last index onward or when no later entry is checked.
    /// </summary>
    public TPaletteColor GetNext(int Index) 
    	{
		if (Index < NextIndex)
			Index = NextIndex;

    	if ((Index < (TPaletteColors.Max-1))&&(Index >= 0))
    		{
    		int i;
    		i = Index + 1;
    		while((i < TPaletteColors.Max) && !_PaletteStates[i])
    			i++;
    		
    		if ((i < TPaletteColors.Max) && _PaletteStates[i])
				{
				NextIndex = i;
	    		return _PaletteColors[i];
	    		}
	    	else
	    		return null;
    		}
		else
			return null;
    	}//--- GetNext() End ---

    /// <summary>
    /// Mirrors GetNext downward, starting below the smaller of Index and NextIndex; an Index of 0
    /// yields null.
    /// </summary>
    public TPaletteColor GetPrevious(int Index)
    	{
		if (Index > NextIndex)
			Index = NextIndex;

    	if ((Index < TPaletteColors.Max)&&(Index > 0))
    		{
    		int i;
    		i = Index - 1;
    		while((i >= 0) && (!_PaletteStates[i]))
    			i--;
    			
    		if (i >= 0 && _PaletteStates[i])
				{
				NextIndex = i;
	    		return _PaletteColors[i];
	    		}
	    	else
	    		return null;
    		}
		else
			return null;
    	}//--- GetPrevious() End ---

	/// <summary>
	/// Only the flags are reset; stored color objects remain and GetForce still returns them.
	/// </summary>
	public void Clear() 
		{
		for (int i = 0; i < TPaletteColors.Max; i++)
			_PaletteStates[i] = false;
		}//--- Clear() End ---

	/// <summary>
	/// Values go under keyName\PaletteName with the entry index appended to each name, so index 3's
	/// red is PaletteColorR3; unchecked or empty entries get only a false state value.
	/// </summary>
	public void SavePaletteColorsToRegistry(string keyName, string PaletteName)
		{
 		string key = keyName + "\\" + PaletteName;
 			for (int i = 0; i < TPaletteColors.Max ;++i)
 			{
				if ((_PaletteStates[i])&&(_PaletteColors[i] != null))
					{
					Registry.SetValue(key, "PaletteState" + i.ToString(), true);
 					Registry.SetValue(key, "PaletteColorR" + i.ToString(), _PaletteColors[i].Red);
 					Registry.SetValue(key, "PaletteColorG" + i.ToString(), _PaletteColors[i].Green);
 					Registry.SetValue(key, "PaletteColorB" + i.ToString(), _PaletteColors[i].Blue);
 					Registry.SetValue(key, "PaletteColorPosition" + i.ToString(), _PaletteColors[i].Position);
 					}
 				else
		 			Registry.SetValue(key, "PaletteState" + i.ToString(), false);
 			}
		}//--- SavePaletteColorsToRegistry() End ---

	/// <summary>
	/// Missing values read as false or 0, and if the key itself is absent every state reads false,
	/// so the method throws. Entries read as unchecked keep their earlier color object, and states
	/// already read stay replaced when the exception is thrown.
	/// </summary>
	public void LoadPaletteColorsFromRegistry(string keyName, string PaletteName)
    	{
 		string key = keyName + "\\" + PaletteName;

 		for (int i = 0; i < TPaletteColors.Max; ++i)
 			{
 			_PaletteStates[i] = Convert.ToBoolean(Registry.GetValue(key,
 				"PaletteState" + i.ToString(), false));
 			if (_PaletteStates[i])
 				{
 	 			byte r = Convert.ToByte(Registry.GetValue(key,
 					"PaletteColorR" + i.ToString(), 0));
 				byte g = Convert.ToByte(Registry.GetValue(key,
 					"PaletteColorG" + i.ToString(), 0));
 				byte b = Convert.ToByte(Registry.GetValue(key,
 					"PaletteColorB" + i.ToString(), 0));
 				byte p = Convert.ToByte(Registry.GetValue(key,
 					"PaletteColorPosition" + i.ToString(), 0));
				_PaletteColors[i] = new TPaletteColor(Color.FromArgb(r, g, b), p);
 				}//---If End ---
 			}//---for End ---
 			
 		if (!_PaletteStates[0] || !_PaletteStates[TPaletteColors.Max-1])
 			throw new Exception("Corrupted Palette data in aregistry!");
		}//--- LoadPaletteColorsFromRegistry() End ---
		
	//public methods
	public bool CheckState(byte i)
		{
		// A flag counts only when an object is stored at that index; an index of Max or more
		// throws.
		bool res;
		if (_PaletteColors[i] != null)
			res = _PaletteStates[i];
		else
			res = false;
		return res;
		}//---}---
}//--- TPaletteColors End ---
