/*
 * Builds a per-sample gain curve by interpolating linearly, in amplitude, between gain points
 * given in decibels. GainPoints holds up to nine dB values. Setting GainPointsCount, MySamples or
 * TimeRangeSamples triggers RebuildGainFunction, which fills GainFunction for the first
 * TimeRangeSamples entries.
 */
using System;

public class TGainFunction
{
    private byte gainpointscount;
 
    public byte[] GainPoints;
    public byte[,] SavedGainPoints;
    public int MaxGain = 84;
    public byte MaxGainPointsCount=9;

    public double[] GainFunction;
 
    private int timerangesamples;
    private int mysamples;

    public byte GainPointsCount
    {
        get 
        {
            return gainpointscount;
        }
        set 
        {
            gainpointscount = value;
            RebuildGainFunction();
        }
    }

    public int TimeRangeSamples
    {
        set
        {
            timerangesamples = value;
            if (timerangesamples > mysamples)
                MySamples = timerangesamples;
            else
                RebuildGainFunction();
        }
    }

    public int MySamples
    {
        set 
        {
            mysamples = value;
            if (timerangesamples > mysamples)
                timerangesamples = mysamples;
            // Reallocating discards the old curve; entries past TimeRangeSamples are not written
            // by the rebuild and stay 0.
            GainFunction = new double[value];
            RebuildGainFunction();
        }
    }
    
    public TGainFunction(int ms, int trs)
    {
        timerangesamples = trs;
        mysamples = ms;
        GainPoints = new byte[MaxGainPointsCount];
        SavedGainPoints = new byte[4,MaxGainPointsCount];
        GainFunction = new double[ms];
        RebuildGainFunction();
    }

    /// <summary>
    /// Reads points GainPointsStep apart, e.g. a count of 3 reads indices 0, 4 and 8. With a
    /// 100-sample range and 0, 20 and 40 dB, the amplitudes 1, 10 and 100 are joined over samples
    /// 0-49 and 50-99, so sample 25 is 1 + 0.18*25 = 5.5. A count of one divides by zero; at the
    /// initial count of zero the loop does not run.
    /// </summary>
    public void RebuildGainFunction()
    {
        double t2, Res1, Res2, Slope;
        int i;
        int tmpGainPointNo, GainPointsNo, GainPointsStep, rpos;

        GainPointsNo = gainpointscount - 1; //Число интервалов для вычисления
        GainPointsStep = (MaxGainPointsCount - 1) / GainPointsNo;
        t2 = (double)timerangesamples / GainPointsNo;

        tmpGainPointNo = 0;
        rpos = 0;

        for (i = 0; i < GainPointsNo; i++, tmpGainPointNo += GainPointsStep)
        {
            Res1 =  Math.Pow(10 , GainPoints[tmpGainPointNo] / 20.0 ); 
            Res2 = Math.Pow(10, GainPoints[tmpGainPointNo + GainPointsStep] / 20.0);
            if (i == GainPointsNo - 1)
            {
                rpos = timerangesamples;
            }
            else
            {
                rpos = (int)(t2 * (i + 1));
            }

            Slope = (Res2 - Res1) / (rpos - t2 * i);
            for (int j = (int)(t2 * i); j < rpos; j++)
            {
                GainFunction[j] = Res1 + Slope * (float)(j - t2 * i);
            }
        }
    }
}
