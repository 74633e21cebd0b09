/*
 * Keeps a queue of traces from the receive thread with running totals: a count overall and per
 * channel, distance, mark numbers and a per-channel background. Add stamps each trace, updates
 * those totals, enqueues it, writes it to the output file while recording and signals
 * MF.autoEvent. ClearArray empties the queue and resets that event; ReInit rebuilds all state,
 * while ApplyNewSamples keeps the queue and resets only counters and background.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

// class for traces arrays

namespace PrismPPC
{
  /// <summary>
  /// Holds the received traces for drawing and recording. A receive thread calls Add while the UI
  /// thread may call ReInit, ApplyNewSamples or ClearArray; a lock on this object keeps these from
  /// overlapping, and the drawing threads take it to dequeue.
  /// </summary>
  public class TTracesArray
  {
                            // INPUTS 
    public int TracesQ;     // counter for traces array
    /// <summary>
    /// Rounds up to 8, 16, 24 or 32: 0 gives 8, 12 gives 16, 40 gives 32.
    /// </summary>
    public byte DataSize
    {
      get { return datasize; }
      set
      {
        if (value <= 8) datasize = 8;
        else if (value <= 16) datasize = 16;
        else if (value <= 24) datasize = 24;
        else datasize = 32;
      }
    }

    public byte ChannelsCount = 2;
    public int MaxSamples;	            // number of samples in each trace
    public int Samples;

    public int TracesWin;
    public int[] ChannelsTraces;

    /// <summary>
    /// Frames averaged per trace; read by the receive thread.
    /// </summary>
    public int Stacking = 1;            // Stacking info
    private bool InProcess;
    /// <summary>
    /// True while Add runs; ApplyNewSamples waits for it to clear.
    /// </summary>
    private bool InAdd;

    public int[,] Background;
    public short DelayLevel = 1024;
    public double[] OldDelay;

    public short Delay = 0;
    public short DelayWin = 10;        // Delay of the window
    private byte MarkCounter;
    /// <summary>
    /// Set by ReInit; nothing here clears it.
    /// </summary>
    public bool Reinited = true;       // TRUE if Reinit was called
    public double Distance;
    public MainForm MF;
    public Queue<TTrace> TracesQueue;  // new traces array
    private byte datasize;

    //---------------------------------------------------------------------------------------------
    public TTracesArray(int Traces, int MaxSamples, int Samples, int stack, short del, byte dataSize)
    {
      TracesWin = Traces;
      this.MaxSamples = MaxSamples;
      this.Samples = Samples;
      // Goes through the property so the rounding applies; ReInit comes after MaxSamples is set
      // because Background is sized by it.
      this.DataSize = dataSize;
      ReInit(stack, del);
    }
    
      //---------------------------------------------------------------------------------------------
      public void ReInit(int stack, short del)
      {
        lock (this)
        {
          InProcess = true;
          Reinited = true;

          Stacking = stack;
          Background = new int[ChannelsCount, MaxSamples];
          for (int c = 0; c < ChannelsCount; c++)
              for (int i = 0; i < MaxSamples; i++) Background[c, i] = 0;

          if (TracesQueue != null)
              TracesQueue.Clear();
          // TracesWin*2 is only the starting capacity; the queue grows past it.
          TracesQueue = new Queue<TTrace>(TracesWin * 2);

          ChannelsTraces = new int[ChannelsCount];
          for (int c = 0; c < ChannelsCount; c++) ChannelsTraces[c] = 0;

          OldDelay = new double[ChannelsCount];
          for (int c = 0; c < ChannelsCount; c++) OldDelay[c] = 0;

          TracesQ = 0;

          Distance = 0;

          Delay = del;
          MarkCounter = 0;
          InAdd = false;

          InProcess = false;
        }
      }

      //---------------------------------------------------------------------------------------------
      public void ApplyNewSamples(int Samples)
      {
          // Set outside the lock so any Add arriving from now on drops its trace.
          InProcess = true;
          while (InAdd)
          {
            Application.DoEvents();
            Thread.Sleep(0);
          }

        lock (this)
        {
        this.Samples = Samples;           
        for (int c = 0; c < ChannelsCount; c++)
          for (int i = 0; i < MaxSamples; i++) Background[c, i] = 0;
        for (int c = 0; c < ChannelsCount; c++) ChannelsTraces[c] = 0;
        for (int c = 0; c < ChannelsCount; c++) OldDelay[c] = 0;
        TracesQ = 0;
        }

        InProcess = false;
      }

    //---------------------------------------------------------------------------------------------
      public void ClearArray()
      {
        // Reset first, so a consumer waiting on autoEvent blocks until the next Add.
        MF.autoEvent.Reset();
        lock (this)
        {
        TracesQueue.Clear();
        TracesQ = 0;
        MarkCounter = 0;
        }
      }

      //---------------------------------------------------------------------------------------------
      public void Add(TTrace Ptr)
      {
        // While InProcess is set, the trace is dropped: not counted, queued or written.
        lock (this)
        if (!InProcess)
        {
          InAdd = true;

          if (MF.ApplyBackground)
          {
            double div;
            // The first trace of a channel is copied; later ones are averaged with the running
            // value: old 100, sample 60 gives 80.
            if (this.ChannelsTraces[Ptr.Ch] > 0) div = 2.0; else div = 1.0;
            for (short i = 0; i < Samples; i++) Background[Ptr.Ch, i] = (int) ((Background[Ptr.Ch, i] + Ptr.SourceData[i]) / div);
          }

          // Polls markEvent without waiting.
          bool isMark = MF.markEvent.WaitOne(0, false);
          if (isMark)
          {
            
            MarkCounter++;
            // Marks run 1..254, then 255, then 1 again: 254 plus one gives 255, which becomes 0
            // and is written as Mark 255.
            if (MarkCounter == 255) MarkCounter = 0;
            if (MarkCounter == 0) Ptr.Mark = 255; else Ptr.Mark = MarkCounter;
          }

          TracesQ++;
          this.ChannelsTraces[Ptr.Ch]++;
          // Zero-based position since the last reset.
          Ptr.TraceNumber = TracesQ - 1;



          if (Ptr.Backward) Distance -= MF.TraceDistance;
          else Distance += MF.TraceDistance;

          TracesQueue.Enqueue(Ptr);

          try
          {
            if ((MF.Process == ProcessStatus.Running) && (MF.OutputFile != null))
              MF.OutputFile.AddTrace(Ptr);
          }
          catch (System.Exception)
          {
          }
          InAdd = false;

          // Wakes the consumer waiting for new traces.
          MF.autoEvent.Set();
        }
      }
    
  }
}
