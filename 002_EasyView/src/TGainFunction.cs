/*
 * Builds a gain curve for each sample from gain points given in decibels, spread over the first
 * TimeRangeSamples samples. Setting the point count, the time range or the sample count rebuilds
 * the curve. A time range larger than the sample count raises the sample count, and MySamples
 * reallocates GainFunction.
 */
using System;

public class TGainFunction {
	private byte gainpointscount;
	public byte GainPointsCount {
		get {
			return gainpointscount;
		}
		set {
			gainpointscount = value;
			RebuildGainFunction();
		}
	}
	public byte MaxGainPointsCount = 10;
	public TGainPoint[] GainPoints;
	public byte[,] SavedGainPoints;

	public double[] GainFunction;
	public int MaxGain = 84;
	private int timerangesamples;
	public int TimeRangeSamples {
		set {
			timerangesamples = value;
			if (timerangesamples > mysamples)
				MySamples = timerangesamples;
			else
				RebuildGainFunction();
		}
	}

	private int mysamples;
	public int MySamples {
		set {
			mysamples = value;
			if (timerangesamples > mysamples)
				timerangesamples = mysamples;
			GainFunction = new double[value];
			RebuildGainFunction();
		}
	}
	public TGainFunction(int ms, int trs) {
		// As in MySamples, the time range is clamped to the sample count.
		timerangesamples = (trs > ms) ? ms : trs;
		mysamples = ms;
		GainPoints = new TGainPoint[MaxGainPointsCount];
		SavedGainPoints = new byte[4, MaxGainPointsCount];
		GainFunction = new double[ms];
		RebuildGainFunction();
	}
	/// <summary>
	/// Converts y from dB to a ratio with 10^(y/20), then interpolates linearly between points
	/// whose x is a fraction of the time range. Points (0, 0 dB) and (1, 20 dB) over 100 samples
	/// give sample 50 a gain of 5.5. With fewer than two points, the loop writes nothing.
	/// </summary>
	public void RebuildGainFunction() {
		double k, b, b1;
		int x;
		int GPC = this.gainpointscount - 1;
		for (int i = 0; i < GPC; i++) {
			x = (int)(timerangesamples * GainPoints[i].x);
			int xn;
			if (i == GPC - 1)
				xn = timerangesamples;
			else
				xn = (int)(timerangesamples * GainPoints[i + 1].x);
			b = Math.Pow(10, (GainPoints[i].y / 20.0)); 
            b1 = Math.Pow(10, (GainPoints[i + 1].y / 20.0)); 
			k = (b1 - b) / (xn - x);
			for (int j = x; j < xn; j++)
				GainFunction[j] = b + k * (j - x);
		}
	}
}
