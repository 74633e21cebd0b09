/// <summary>
/// Holds one trace's samples with its channel, direction, mark and drawing state. The producer
/// fills SourceData, and the drawing thread reads it and sets InProgress and Drawed. TraceCopy
/// duplicates the samples into a new array.
/// </summary>
public class TTrace
{
    public bool Drawed;
    public bool InProgress;
    public bool Deleted;
    public bool Backward;
    public byte Mark;
    public int Samples;
    public byte Ch;
    public int[] SourceData;
    public int TraceNumber;
    public double TraceDistance;
    public int max_max;

    
    public TTrace(int Samples, int DataSize)
    {
        // Largest signed value for DataSize bits. For example, 16 bits gives 32767.
        max_max =  (1<<(DataSize-1))- 1;
        this.Samples = Samples;
        SourceData = new int[Samples];
        Drawed = false;
        InProgress = false;
        Deleted = false;
        Backward = false;
        Ch = 0;
        TraceNumber = 0;
        Mark= 0;
    }

    /// <summary>
    /// Leaves Mark, TraceNumber, TraceDistance and max_max unchanged.
    /// </summary>
    public void TraceCopy(TTrace Ptr)
    {
        Samples = Ptr.Samples;
        SourceData = new int[Ptr.Samples];
        for (int i = 0; i < Ptr.Samples; i++)
            SourceData[i] = Ptr.SourceData[i];
        Drawed = Ptr.Drawed;
        InProgress = Ptr.InProgress;
        Deleted = Ptr.Deleted;
        Backward = Ptr.Backward;
        Ch = Ptr.Ch;
    }

    /// <summary>
    /// Returns the signed maximum, not the largest magnitude. It reads SourceData[0], so Samples
    /// must be at least 1.
    /// </summary>
    public int GetMaxInSourceTrace()
    {
        int max;
        max = SourceData[0];
        for (int i = 1; i < Samples; i++)
            if (max < SourceData[i])
                max = SourceData[i];
        return max;
    }

}
