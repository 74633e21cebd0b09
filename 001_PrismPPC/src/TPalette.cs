/*
 * Builds a 256-entry color lookup table by linear interpolation between the checked control colors
 * of a TPaletteColors set. Each editing call changes the control set and then calls
 * RebuildPalette, so PaletteData follows every edit. With no set supplied, a default
 * white-to-black ramp is created, and a failed registry load falls back to that same default.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

public class TPalette
	{
	public TPaletteColor[] PaletteData; 

	private TPaletteColors _PaletteColors;
	public TPaletteColors PaletteColors
		{
		get { return _PaletteColors; }
		set { _PaletteColors = value; }
		}//---}---
		
	public TPalette() : this(null)
		{
		}//--- TPalette() Constructor End ---
		
    public TPalette(TPaletteColors PaletteColors)
    	{
    	ApplyPaletteColors(PaletteColors);
    	}//--- TPalette(PaletteColors) Constructor End ---

    /// <summary>
    /// When null, a new set gets white at index 0 and black at the last index; otherwise the given
    /// set object itself is kept and later edits act on it.
    /// </summary>
    void ApplyPaletteColors(TPaletteColors PaletteColors)
    	{
    	if (PaletteColors == null)
    		{
    		_PaletteColors = new TPaletteColors();
    
	    	_PaletteColors.Assign(new TPaletteColor(Color.White, 0), 0);
	    	_PaletteColors.Assign(new TPaletteColor(Color.Black, 255), 
	    			TPaletteColors.Max - 1);
	    	}//---if End---
	    else 
	    		_PaletteColors = PaletteColors;
		
		// rebuild .Palette
   		PaletteData = new TPaletteColor[256];
   		RebuildPalette();
    	}//--- ApplyPaletteColors() End ---

	/// <summary>
	/// Walks checked entries in pairs: Get finds the first one, GetNext the following one, and
	/// NextIndex moves the walk forward until GetNext returns null. Each channel step is (c2 - c1)
	/// / (p2 - p1); from red 255 at position 0 to red 0 at 255, the step is -1, so entry 100 gets
	/// 255 - 100 = 155. Every filled entry records tpc1's position, neighbors sharing a position
	/// fill nothing, and entries from the last checked position up to 255 reuse that last color
	/// object.
	/// </summary>
	public void RebuildPalette()
	    {
    	TPaletteColor tpc1 = null;
    	TPaletteColor tpc2 = null;
    	TPaletteColor tpc;
    	
    	double RedAdd, GreenAdd, BlueAdd;
        double red, green, blue;
    	int IndexPrev = 0;
    	//allocate 256 color palette
		for(; IndexPrev < TPaletteColors.Max; )
			{
			if (tpc2 != null)
				tpc1 = tpc2;
			else
				tpc1 = _PaletteColors.Get(IndexPrev);

			tpc2 = _PaletteColors.GetNext(IndexPrev);
			IndexPrev = _PaletteColors.NextIndex;
			if ((tpc1 != null)&&(tpc2 != null))
				{
				RedAdd = (double)(tpc2.Red - tpc1.Red) / (tpc2.Position - tpc1.Position);
				GreenAdd = (double)(tpc2.Green - tpc1.Green) / (tpc2.Position - tpc1.Position);
				BlueAdd = (double)(tpc2.Blue - tpc1.Blue) / (tpc2.Position - tpc1.Position);
				
				red = green = blue = 0;
				for (int j = tpc1.Position; j < tpc2.Position; j++)
					{
					tpc = new TPaletteColor();
					tpc.Red = (byte)(tpc1.Red + red);
					tpc.Green = (byte)(tpc1.Green + green);
					tpc.Blue = (byte)(tpc1.Blue + blue);
					tpc.Position = tpc1.Position;
					PaletteData[j] = tpc;

					red += RedAdd;
					green += GreenAdd;
					blue += BlueAdd;
					}//---For End ---
				}// If End
			else
				IndexPrev = TPaletteColors.Max;
			}//---For End ---
		if (tpc1 != null)
			{
			for (int j = tpc1.Position; j < 256; j++)
				PaletteData[j] = tpc1;
			}//---if End---
		}//--- RebuildPalette() End ---
    	
	public void Assign(TPaletteColor PaletteColor, int Index) 
		{
		PaletteColors.Assign(PaletteColor, Index);

		RebuildPalette();
		}//---Assign() End ---

	public void Uncheck(byte i) 
		{
		PaletteColors.Uncheck(i);

		RebuildPalette();
		}//---Uncheck() End ---
		
	public bool CheckState(byte i)
		{
		return PaletteColors.CheckState(i);
		}//---CheckState() End---

	/// <summary>
	/// GetForce returns the stored entry even when unchecked, and its position is changed in place
	/// without the ordering adjustment that Assign applies.
	/// </summary>
	public void ChangePosition(int Index, byte Pos)
		{
		// find PaletteColor and apply its Position
		TPaletteColor tpc = PaletteColors.GetForce(Index);
		if (tpc != null)
			{
			tpc.Position = Pos;
			RebuildPalette();
			}//---If End---
		}//---ChangePosition() End---
		
	public void ChangeColor(int Index, Color c)
		{
		// find PaletteColor and apply its Color
		TPaletteColor tpc = PaletteColors.GetForce(Index);
		if (tpc != null)
			{
			tpc.PaletteColor = c;
			RebuildPalette();
			}//---If End---
		}//---ChangeColor() End---

	public void SavePaletteToRegistry(string keyName, string PaletteName)
		{
		PaletteColors.SavePaletteColorsToRegistry(keyName, PaletteName);
		}//---SavePaletteToRegistry() End---
		
	/// <summary>
	/// Any exception, including the one thrown when the first or last entry is unchecked, replaces
	/// the whole set with the default white-to-black palette.
	/// </summary>
	public void LoadPaletteFromRegistry(string keyName, string PaletteName)
		{
		try
			{
			PaletteColors.LoadPaletteColorsFromRegistry(keyName, PaletteName);
			RebuildPalette();
			}//---try End---
		catch (Exception)
			{
			//setup default vars
			ApplyPaletteColors(null);
			}//--- catch End ---
		}//---LoadPaletteFromRegistry() End---
	}//--- TPalette Class End ---
