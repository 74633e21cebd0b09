/// <summary>
/// Holds the samples of one trace together with its flags, number and position data. max_max is the
/// largest signed value for DataSize bits, for example 32767 for 16 bits.
/// GetGainedNormalizedToPaletteData multiplies sample N by GF[N], clamps it to ±max_max and scales
/// it to 0..254, so 16384 at gain 1 gives 190. TraceCopy copies samples and flags only.
/// </summary>
public class TTrace {
	public bool Drawed;
	public bool InProgress;
	public bool Deleted;
	public bool Backward;
	public int max_max;
	public byte Mark;
	public int Samples;
	public byte Ch;
	public int[] SourceData;
	public int TraceNumber;
	public double TraceDistance;
	public double Longitude, Latitude;
	public double Z, Z_Geoid;// geoid;

	public TTrace(int Samples, int DataSize) {
		max_max = (1 << (DataSize - 1)) - 1;
		this.Samples = Samples;
		this.SourceData = new int[Samples];
		this.Drawed = false;
		this.InProgress = false;
		this.Deleted = false;
		this.Backward = false;
		this.Ch = 0;
		this.TraceNumber = 0;
		Mark = 0;
	}
	public void TraceCopy(TTrace Ptr) {
		this.Samples = Ptr.Samples;
		this.SourceData = new int[Ptr.Samples];
		for (int i = 0; i < Ptr.Samples; i++)
			this.SourceData[i] = Ptr.SourceData[i];
		this.Drawed = Ptr.Drawed;
		this.InProgress = Ptr.InProgress;
		this.Deleted = Ptr.Deleted;
		this.Backward = Ptr.Backward;
		this.Ch = Ptr.Ch;
	}
	public short GetGainedNormalizedToPaletteData(double[] GF, short N) {
		int _sourcedata = SourceData[N];
		double _grey = _sourcedata * GF[N];
		if (_grey > max_max) _grey = max_max;
		if (_grey < -1 * max_max) _grey = -1 * max_max;
		_sourcedata = (int)(((_grey) / (max_max))*127 + 127);
		return (short)_sourcedata;
	}
}
