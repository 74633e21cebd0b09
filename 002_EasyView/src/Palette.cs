/*
 * Keeps a gradient palette made of up to ten colour stops in fixed slots, and expands the active
 * stops into a 256-entry colour table. Each slot has an on/off flag, and each stop has a position
 * from 0 to 255. TPalette owns a TPaletteColors and calls RebuildPalette after each change it
 * makes. RebuildPalette walks the active stops in slot order through Get and GetNext, and relies
 * on the shared NextIndex cursor that those methods move. Stops are saved to and loaded from one
 * registry key per palette name, and a failed load falls back to a white-to-black gradient.
 */
using System;
using System.Drawing;

/// <summary>
/// A single colour stop whose Color and channel bytes are kept in step. Setting PaletteColor copies
/// its channels, and setting one channel rebuilds the colour from all three as fully opaque.
/// </summary>
public class TPaletteColor {
	public const int MaxPosition = 255;

	public byte Position;

	private byte _Red;
	private byte _Green;
	private byte _Blue;
	private Color _PaletteColor;


	public Color PaletteColor {
		get {
			return _PaletteColor;
		}
		set {
			_PaletteColor = value;
			_Red = _PaletteColor.R;
			_Green = _PaletteColor.G;
			_Blue = _PaletteColor.B;
		}
	}

	public byte Red {
		get {
			return _Red;
		}
		set {
			_Red = value;
			_PaletteColor = Color.FromArgb(_Red, _Green, _Blue);
		}
	}

	public byte Green {
		get {
			return _Green;
		}
		set {
			_Green = value;
			_PaletteColor = Color.FromArgb(_Red, _Green, _Blue);
		}
	}

	public byte Blue {
		get {
			return _Blue;
		}
		set {
			_Blue = value;
			_PaletteColor = Color.FromArgb(_Red, _Green, _Blue);
		}
	}

	public TPaletteColor() : this(Color.FromArgb(0, 0, 0), 0) {
	}

	public TPaletteColor(Color InPaletteColor, byte InPosition) {
		PaletteColor = InPaletteColor;
		Position = InPosition;
	}
}

public class TPaletteColors {
	public const int Max = 10;
	private TPaletteColor[] _PaletteColors;
	/// <summary>
	/// This is the per-slot active flag. A slot's colour object can stay in _PaletteColors while
	/// its flag is false.
	/// </summary>
	private bool[] _PaletteStates;
	/// <summary>
	/// Get, GetNext and GetPrevious set this cursor to the slot they return. GetNext and
	/// GetPrevious also start from it when it lies beyond the index passed, and RebuildPalette
	/// reads it to advance.
	/// </summary>
	public int NextIndex;

	public TPaletteColors() {
		_PaletteColors = new TPaletteColor[TPaletteColors.Max];
		_PaletteStates = new bool[TPaletteColors.Max];
		NextIndex = 0;
		this.Clear();
	}
	/// <summary>
	/// Clamps Index into 0..Max-1 and rewrites Position: slot 0 is pinned to 0 and the last slot to
	/// 255. A middle stop is raised to at least the position of the nearest active slot below it,
	/// so a stop at 60 assigned to slot 5 becomes 100 when slot 2 is active at 100. Slots above are
	/// not checked, and the passed object itself is changed and stored.
	/// </summary>
	public void Assign(TPaletteColor PaletteColor, int Index) {
		if (Index >= Max) Index = Max-1;
		if (Index < 0) Index = 0;
		if (Index == 0) 
				PaletteColor.Position = 0;
		else if (Index == Max - 1)
			PaletteColor.Position = 255;
		else if (Index > 0) {
			for (int i = Index - 1; i >= 0; i--)
				if (_PaletteStates[i]) {
					if (_PaletteColors[i].Position > PaletteColor.Position)
						PaletteColor.Position = _PaletteColors[i].Position;
					break;
				}
			
		}
		_PaletteStates[Index] = true;
		_PaletteColors[Index] = PaletteColor;
	}
	/// <summary>
	/// Only the flag is cleared, so the object stays in its slot; an index of Max or more throws
	/// IndexOutOfRangeException.
	/// </summary>
	public void Uncheck(byte Index) {
		_PaletteStates[Index] = false;
	}
	/// <summary>
	/// Probes downward and upward from Index at the same time and returns the nearest active stop,
	/// taking the lower one on a tie. With only slots 0 and 9 active, Get(4) reaches i = 0 and i1 =
	/// 8 after four steps and returns slot 0. It returns null when no slot is active or when Index
	/// is out of range.
	/// </summary>
	public TPaletteColor Get(int Index) {
		if ((Index < Max) && (Index >= 0)) {
			int i, i1;
			i = Index; i1 = i;
			// The loop stops when either probe lands on an active slot, or when both probes have
			// reached the ends.
			while ((i != 0 || i1 != Max - 1) && !_PaletteStates[i] && !_PaletteStates[i1]) {
				if (i > 0)
					i--;
				if (i1 < Max - 1)
					i1++;
			}
			if (_PaletteStates[i]) {
				NextIndex = i;
				return _PaletteColors[i];
			}else if (_PaletteStates[i1]) {
				NextIndex = i1;
				return _PaletteColors[i1];
			}
			return null;
		}else
			return null;
	}
	/// <summary>
	/// Ignores the flag, so it can return an inactive stop, or null for a slot never assigned.
	/// </summary>
	public TPaletteColor GetForce(int Index) {
		if (Index < Max && Index >= 0)
			return _PaletteColors[Index];
		else
			return null;
	}
	/// <summary>
	/// Scans upward from the higher of Index and NextIndex to the next active slot. It returns null
	/// from the last slot or when no active slot lies above.
	/// </summary>
	public TPaletteColor GetNext(int Index) {
		int i;
		if (Index < NextIndex) {
			Index = NextIndex;
		}
		if (Index < Max - 1 && Index >= 0) {
			i = Index + 1;
			while (i < Max && !_PaletteStates[i])
				i++;
			if (i < Max && _PaletteStates[i]) {
				NextIndex = i;
				return _PaletteColors[i];
			}else
				return null;
		}else
			return null;
	}
	/// <summary>
	/// Works like GetNext but scans downward, starting from the lower of Index and NextIndex.
	/// </summary>
	public TPaletteColor GetPrevious(int Index) {
		int i;
		if (Index > NextIndex) {
			Index = NextIndex;
		}
		if (Index < Max && Index > 0) {
			i = Index - 1;
			while ((i >= 0) && !_PaletteStates[i])
				i--;
			if ((i >= 0) && _PaletteStates[i]) {
				NextIndex = i;
				return _PaletteColors[i];
			}else
				return null;
		}else
			return null;
	}
	/// <summary>
	/// Only the flags are reset; the stored objects are kept and can still be reached through
	/// GetForce.
	/// </summary>
	public void Clear() {
		for (int i = 0; i < Max; i++)
			_PaletteStates[i] = false;
	}
	/// <summary>
	/// Writes the values for each slot under keyName\PaletteName, with the slot index appended to
	/// each value name. Inactive or empty slots get only a false state value, so any older colour
	/// values stay in the registry.
	/// </summary>
	public void SavePaletteColorsToRegistry(string keyName, string PaletteName) {
		int i;
		string _Key = keyName + "\\" + PaletteName;
		for (i = 0; i < Max; i++) {
			if (_PaletteStates[i] && _PaletteColors[i] != null) {
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteState" + i.ToString(), true);
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteColorR" + i.ToString(), _PaletteColors[i].Red);
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteColorG" + i.ToString(), _PaletteColors[i].Green);
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteColorB" + i.ToString(), _PaletteColors[i].Blue);
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteColorPosition" + i.ToString(), _PaletteColors[i].Position);
			} else
				Microsoft.Win32.Registry.SetValue(_Key, "PaletteState" + i.ToString(), false);
		}
	}
	/// <summary>
	/// A missing key or value reads as false or 0 through Convert. Slots read as inactive keep
	/// their previous objects. The method throws when either end slot is inactive, after the flags
	/// have already been overwritten.
	/// </summary>
	public void LoadPaletteColorsFromRegistry(string keyName, string PaletteName) {
		byte _red, _green, _blue, _position;
		int i;
		string _Key = keyName + "\\" + PaletteName;
		for (i = 0; i < Max; i++) {
			_PaletteStates[i] = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(_Key, "PaletteState" + i.ToString(), false));
			if (_PaletteStates[i]) {
				_red = Convert.ToByte(Microsoft.Win32.Registry.GetValue(_Key, "PaletteColorR" + i.ToString(), 0));
				_green = Convert.ToByte(Microsoft.Win32.Registry.GetValue(_Key, "PaletteColorG" + i.ToString(), 0));
				_blue = Convert.ToByte(Microsoft.Win32.Registry.GetValue(_Key, "PaletteColorB" + i.ToString(), 0));
				_position = Convert.ToByte(Microsoft.Win32.Registry.GetValue(_Key, "PaletteColorPosition" + i.ToString(), 0));
				_PaletteColors[i] = new TPaletteColor(Color.FromArgb(_red, _green, _blue), _position);
			}
		}
		if (!(_PaletteStates[0] && _PaletteStates[Max - 1]))
			throw new Exception("Currupted Palette data in aregistry!");
	}
	public bool CheckState(byte i) {
		if (_PaletteColors[i] != null)
			return _PaletteStates[i];
		else
			return false;
	}
}

public class TPalette {
	/// <summary>
	/// Colour lookup table indexed by position 0..255.
	/// </summary>
	public TPaletteColor[] PaletteData;

	private TPaletteColors _PaletteColors;
	public TPaletteColors PaletteColors {
		get {
			return _PaletteColors;
		}
		set {
			_PaletteColors = value;
		}
	}

	public TPalette() : this(null) {
	}
	public TPalette(TPaletteColors PaletteColors) {
		this.ApplyPaletteColors(PaletteColors);
	}

	/// <summary>
	/// A null set becomes white at slot 0 and black at the last slot. In either case the table is
	/// reallocated and rebuilt.
	/// </summary>
	private void ApplyPaletteColors(TPaletteColors PaletteColors) {
		if (PaletteColors == null) {
			this._PaletteColors = new TPaletteColors();
			this._PaletteColors.Assign(new TPaletteColor(Color.White, 0), 0);
			this._PaletteColors.Assign(new TPaletteColor(Color.Black, 255), TPaletteColors.Max - 1);
		} else
			this._PaletteColors = PaletteColors;
		this.PaletteData = new TPaletteColor[256];
		this.RebuildPalette();
	}
	/// <summary>
	/// Pairs consecutive active stops: the first comes from Get(0), each later one from GetNext,
	/// and each segment's end becomes the next segment's start. Channels step linearly across
	/// positions [start, end), so white at 0 and black at 255 step by -1 and entry 100 is
	/// (155,155,155). With no active stop, nothing is written.
	/// </summary>
	public void RebuildPalette() {
		TPaletteColor _Color = null;
		TPaletteColor last_Color = null;
		TPaletteColor tempColor;
		double deltaR, deltaG, deltaB;
		double r, g, b;
		int j = 0;
		short position;

		while (j < TPaletteColors.Max) {
			
			if (last_Color != null)
				_Color = last_Color;
			else
				_Color = this._PaletteColors.Get(j);
			last_Color = this._PaletteColors.GetNext(j);
			j = this._PaletteColors.NextIndex;

			if (_Color!=null && last_Color!=null) {
				deltaR = (last_Color.Red - _Color.Red) / (double)(last_Color.Position - _Color.Position);
				deltaG = (last_Color.Green - _Color.Green) / (double)(last_Color.Position - _Color.Position);
				deltaB = (last_Color.Blue - _Color.Blue) / (double)(last_Color.Position - _Color.Position);
				r = g = b = 0;
				// When two stops share a position the range is empty, so the infinite or NaN
				// deltas produced by dividing by zero are never used.
				for (position = _Color.Position; position < last_Color.Position; position++) {
					tempColor = new TPaletteColor();
					tempColor.Red = (byte)(_Color.Red + r);
					tempColor.Green = (byte)(_Color.Green + g);
					tempColor.Blue = (byte)(_Color.Blue + b);
					// Each generated entry records the segment's start position, not its own
					// index.
					tempColor.Position = _Color.Position;
					this.PaletteData[position] = tempColor;
					r += deltaR;
					g += deltaG;
					b += deltaB;
				}
			}else
				j = TPaletteColors.Max;
		}
		// The last stop's object fills its own position through 255.
		if (_Color != null)
			for (position = _Color.Position; position < 256; position++) {
				this.PaletteData[position] = _Color;
			}
	}
	public void Assign(TPaletteColor PaletteColor, int Index) {
		PaletteColors.Assign(PaletteColor, Index);
		this.RebuildPalette();
	}
	public void Uncheck(byte i) {
		PaletteColors.Uncheck(i);
		this.RebuildPalette();
	}
	public bool CheckState(byte i) {
		return PaletteColors.CheckState(i);
	}
	/// <summary>
	/// Sets the position directly, without Assign's ordering rule, even on an inactive slot.
	/// </summary>
	public void ChangePosition(int Index, byte Pos) {
		TPaletteColor TempPaletteColor = PaletteColors.GetForce(Index);
		if (TempPaletteColor != null) {
			TempPaletteColor.Position = Pos;
			this.RebuildPalette();
		}
	}

	public void ChangeColor(int Index, Color c) {
		TPaletteColor TempPaletteColor = PaletteColors.GetForce(Index);
		if (TempPaletteColor != null) {
			TempPaletteColor.PaletteColor = c;
			this.RebuildPalette();
		}
	}

	public void SavePaletteToRegistry(string keyName, string PaletteName) {
		PaletteColors.SavePaletteColorsToRegistry(keyName, PaletteName);
	}
	/// <summary>
	/// Any exception, including the missing-end-stop one, replaces the set with the default
	/// white-to-black palette.
	/// </summary>
	public void LoadPaletteFromRegistry(string keyName, string PaletteName) {
		try {
			PaletteColors.LoadPaletteColorsFromRegistry(keyName, PaletteName);
			this.RebuildPalette();
		} catch (Exception) {
			this.ApplyPaletteColors(null);
		}
	}
}
