/*
 * Opens a TCP connection to a measuring unit, then on its own thread reads fixed-size frames,
 * decodes them into samples, tracks battery level and wheel pulses, and stacks samples into traces
 * handed to MF.TracesArray. Other threads pass commands through the public fields
 * TransmitterMessage, SendTransmitterMessage, NeedSynchro, CommandReplyLength and
 * NeedZeroTuneAfterReply. The receive loop sends each command itself between frames, so the socket
 * is read only by that thread. Errors in any step end the loop and go to ExceptionHandler, which
 * stops the drawing, GPS and receive work, shows a message and disables menus.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

namespace PrismPPC
{
  public class TReceiveThread
  {
    /// <summary>
    /// Settings such as RxSamples, MySamples, SpaceCenter, SpaceQuart and Stacking are read from
    /// this form on every frame, so a change takes effect on the next frame.
    /// </summary>
    public MainForm MF;

    private string ServerIP;
    private string TuneMessage;
    private Int32 Port;
    private byte[] RxBuffer;
    /// <summary>
    /// Decoded samples, one per received sample; besides signal they carry service values read by
    /// fixed index: battery at MySamples+4, wheel counter at SpaceCenter+1, channel at RxSamples-2.
    /// </summary>
    private int[] RxData;
    /// <summary>
    /// Running sum of samples, each divided by Stacking, so a completed stack holds their average;
    /// zeroed after each stack.
    /// </summary>
    private long[] StackingData;
    private int[] BatteryLevel;
    /// <summary>
    /// Sum of decoded samples from MySamples/2 up to MySamples, rebuilt per frame.
    /// </summary>
    private double Sigma;
    /// <summary>
    /// Mean of the samples summed in Sigma, subtracted from every sample before stacking when
    /// SwitchDS is on, otherwise zero.
    /// </summary>
    private double dS;

    public TcpClient client;
    private NetworkStream stream;

    /// <summary>
    /// Set by another thread; the loop sends TransmitterMessage on its next pass, then clears this
    /// flag, NeedSynchro, NeedZeroTuneAfterReply and CommandReplyLength whatever the outcome.
    /// </summary>
    public bool SendTransmitterMessage;   // service message to transmitter
    public bool NeedSynchro;              // !=0 if we have to synchronize with transmitter after command is sent
    public bool NeedZeroTuneAfterReply;
    public bool NeedZeroTuneAfterReplySynchro;

    public bool NotWhoIsed;               // Tuning flag
    public bool WhoIsed;                  // Successful tuning flag

    /// <summary>
    /// Number of reply bytes read after the marker; zero means no reply is read.
    /// </summary>
    public int CommandReplyLength;
    public byte[] CommandReply;
    public string TransmitterMessage;
    /// <summary>
    /// True only when the TcpClient constructor succeeded.
    /// </summary>
    public bool Connected;
    
    // stop flag
    private volatile bool _terminated;

    //---------------------------------------------------------------------------------------------
    public TReceiveThread(string Source, Int32 Port, MainForm MF)
    {
      Connected = false;
      ServerIP = Source;
      this.Port = Port;
      this.MF = MF;
      // The message goes up first because the TcpClient constructor blocks until it connects or
      // fails.
      MF.DrawThrdObj.ShowWaitMessage("Connecting to " + Source + ": Please wait...");

      SendTransmitterMessage = false;
      NeedSynchro = false;
      CommandReplyLength = 0;
      NeedZeroTuneAfterReply = false;
      NotWhoIsed = true;
      WhoIsed = false;
      
      try
      {
        // On SocketException, client stays null, so Execute skips the loop and only closes what
        // exists.
        client = new TcpClient(Source, Port);
        Connected = true;
      }
      catch (System.Net.Sockets.SocketException)
      {
        ExceptionHandler(1);
        client = null;
        Connected = false;
        return;
      }
    }


    //---------------------------------------------------------------------------------------------
    public void RestartThread(ref Thread rt)
    {
      // The old loop is asked to stop and given up to 100 ms before Abort; _terminated is cleared
      // only afterwards, or the new thread's loop would exit at once.
      RequestStop();
      if (rt != null)
      {
        rt.Join(100);
        rt.Abort();
      }
      _terminated = false;
      rt = new Thread(new ThreadStart(this.Execute));
      rt.Name = "ReceiveThread";
      rt.Priority = ThreadPriority.Highest;
      rt.Start();
    }
    //---------------------------------------------------------------------------------------------
    public void AssignTuneMessage(string TuneMessage)
    {
      this.TuneMessage = TuneMessage;
    }

    //---------------------------------------------------------------------------------------------
    private bool WriteCommand()
    {
        // The reply follows the frames already waiting in the socket, so the search covers its
        // receive buffer: 8192 bytes by .NET's default (plus 1024), far more under Mono on Linux.
        int TIMEOUT = client.ReceiveBufferSize + 1024;
      byte[] msg;
      
      // Sending GUI command
        msg = System.Text.Encoding.ASCII.GetBytes(TransmitterMessage + "\n");
      stream.Write(msg, 0, msg.Length);
    
      // The reply is located by scanning the stream for the bytes 0,127,0,127; if they are not
      // seen within TIMEOUT bytes the scan ends and reading goes on from the current position.
      if (NeedSynchro)
      {
        int j;

          byte[] buf = new byte[4];
          bool readFailed = false;
        try
        {
          for (j = 0; j< TIMEOUT; j++)
          {
            // Keeps the last four bytes seen: [a,b,c,d] becomes [b,c,d,new] on each read.
            for (int i=1; i<4; i++) buf[i-1] = buf[i];
            buf[3]=(byte)stream.ReadByte();
            
            if ((buf[0] == 0) && (buf[1] == 127) && (buf[2] == 0) && (buf[3] == 127))
            {
                break;
            }
          }
        }
        catch (System.Exception)
        {
            // Any read error becomes error code 4; ExceptionHandler runs on this thread before
            // false is returned.
            readFailed = true;
        }
        if (readFailed)
        {
          ExceptionHandler(4);
          return false;
        }

        // Read is repeated because NetworkStream.Read may return fewer bytes than asked.
        if (CommandReplyLength>0)
        {                    // sending response back to the main thread
          CommandReply = new byte[CommandReplyLength];
            int cnt = 0;
            do
            {
                var rd = stream.Read(CommandReply, cnt, CommandReplyLength - cnt);
                // Nothing read means the unit closed the connection.
                if (rd == 0) throw new System.IO.IOException();
                cnt += rd;
            } while (cnt<CommandReplyLength);
        }
        
        // After the reply, a tune command of T and 32 zeros is sent. For a W command the reply
        // text decides whether that tune command is synchronized: only the two listed IDs set
        // NeedSynchro.
        if (NeedZeroTuneAfterReply)
        {
          if (TransmitterMessage.Trim() == "W")
          {
            String IDstring;
            // Uses CommandReply as filled above, so a W request needs CommandReplyLength set to
            // the ID length.
            IDstring = System.Text.Encoding.ASCII.GetString(CommandReply, 0, CommandReply.Length);
            if ((IDstring == "DOUBLE9") || (IDstring == "DUAL_10")) NeedSynchro = true;
            else NeedSynchro = false;
          }

          // Cleared before the recursive call so that call only sends the tune command, reads no
          // reply and does not recurse again.
          NeedZeroTuneAfterReply = false;
          TransmitterMessage = "T 00000000000000000000000000000000";
          CommandReplyLength = 0;
          bool rslt = WriteCommand();
          
          // After a synchronized tune command, one more byte past the marker is consumed.
          if (NeedSynchro && rslt) stream.ReadByte();
        }    
      }
      // Runs after every successful send, so the trace store restarts empty after each command.
      MF.TracesArray.ClearArray();
      return true;
    }

    //---------------------------------------------------------------------------------------------
    public void Execute()
    {
      // Frames summed into the current stack; the fraction past Stacking carries over.
      double CurNStacks = 0;
      double CurWheelCounts = 0;
      // Wheel pulses not yet turned into a trace, kept across stacks; its sign gives the
      // direction.
      double SumWheelCounts = 0;
      // -1 marks that no wheel counter has been seen yet.
      var s_old = -1;
      // Weighted partial trace carried between stacks in wheel mode.
      TTrace GraphArrayTemporary = new TTrace(MF.MySamples, MF.TracesArray.DataSize);
      try
      {
          if (client != null && client.Client.Connected)
        {
          // stuff if we are going to receive traces
            MF.EnableMenus();
         

          stream = client.GetStream();

          // Set when the unit type is OtherCHM or RxSamples changes; the outer loop then rebuilds
          // the buffers without reconnecting.
          bool restart;
          do
          {
          restart = false;
          // The frame holds 4 bytes per sample, but only its first half is decoded below, 2 bytes
          // a sample.
          const int frameBytesPerSample = 4;
          // Captured once per pass and compared with MF.RxSamples to notice a change.
          var RxSamples = MF.RxSamples;
          RxBuffer = new byte[RxSamples * frameBytesPerSample];
          RxData = new int[RxSamples];
          StackingData = new long[RxSamples];
          for (int i = 0; i < RxSamples; i++) StackingData[i] = 0;
          BatteryLevel = new int[MF.BatteryQ];
          // Seeded with 18681 so the battery average starts from that level instead of zero.
          for (int i = 0; i < MF.BatteryQ; i++) BatteryLevel[i] = 18681;
          var IsDirChange = false;
          var wheel_counter = 0;
          var wheel_delta = 0;
          //! main measurement loop.
          while (!_terminated)
          {
            // Spins, yielding with Sleep(0), for as long as another thread keeps NotWhoIsed set;
            // no frames are read meanwhile.
            if (NotWhoIsed)
              while (NotWhoIsed)
              {
                Application.DoEvents();
                Thread.Sleep(0);
              }

            if (SendTransmitterMessage)
            {
              WriteCommand();
              NeedSynchro = false;
              NeedZeroTuneAfterReply = false;
              CommandReplyLength = 0;
              SendTransmitterMessage = false;
            }

            // For OtherCHM the loop reads nothing and passes through a restart every 100 ms until
            // the type changes; stop requests still end it through the inner loop check.
            if (MF.SetupDlg.ControlUnit.UnitType == TGPRUnitType.OtherCHM || RxSamples != MF.RxSamples)
            {
              Application.DoEvents();
              Thread.Sleep(100);
              restart = true;
              break;
            }

            int bytesRead, cntr = 0;

            do
            {
                bytesRead = stream.Read(RxBuffer, cntr, RxBuffer.Length - cntr);
                // Zero bytes means the peer closed; the IOException is reported as error code 3.
                if (bytesRead == 0) throw new System.IO.IOException();
                cntr += bytesRead;
            } while (cntr < RxBuffer.Length);

            // New settings mean this frame is of the old size: the buffers are rebuilt first.
            if (RxSamples != MF.RxSamples)
            {
              restart = true;
              break;
            }

            // The first frame into an empty store hides the wait message.
            if (MF.TracesArray.TracesQ == 0) MF.DrawThrdObj.HideWaitMode();

            #region Data processing

            Sigma = 0;
            for (var i = 0; i < RxSamples; i++)
            {
                // Signed high byte, then low byte: with BitCount 8, v1 = -1 and v0 = 16 give -256
                // + 16 = -240.
                sbyte v1 = (sbyte) RxBuffer[i*2];
                byte v0 = RxBuffer[i*2 + 1];

                //! Skipping stroke marks
                if (i >= MF.SpaceCenter && i < MF.SpaceQuart)
                {
                    // Service range: only the high byte is kept, as 0..255.
                    RxData[i] = (byte) v1;
                }
                else
                {
                    var value = (v1 << MF.BitCount) + v0;
                    // Clamps magnitude to max_max-10 while keeping the sign: with max_max 1000,
                    // -1200 becomes -1 * 990 = -990.
                    if (Math.Abs(value) > MF.max_max - 10) value = value/Math.Abs(value)*(MF.max_max - 10);
                    RxData[i] = value;
                    if (RxData[i] > MF.max_max) RxData[i] = MF.max_max;
                    if (RxData[i] < -MF.max_max) RxData[i] = -MF.max_max;
                    if (i >= (int) (MF.MySamples/2.0) && i < MF.MySamples) Sigma += RxData[i];
                }
            }
            #endregion

            // Average of the newest reading and entries 1..BatteryQ-1, each divided by BatteryQ;
            // the window then shifts left. With BatteryQ 4, reading r and window [a,b,c,d], battm
            // is (r+b+c+d)/4 and the window becomes [b,c,d,r].
            double battm = (float) RxData[MF.MySamples + 4]/MF.BatteryQ;
            for (var i = 1; i < MF.BatteryQ; i++)
            {
              battm += (float) BatteryLevel[i]/MF.BatteryQ;
              BatteryLevel[i - 1] = BatteryLevel[i];
            }
            BatteryLevel[MF.BatteryQ - 1] = RxData[MF.MySamples + 4];

            // A mean of 12718 maps to MaxBatteryVoltage.
            battm = battm/12718*MF.MaxBatteryVoltage;
            MF.Battery.BatteryValue = battm;

            //! Wheel counter
            wheel_counter = RxData[MF.SpaceCenter + 1];
            //! Does wheel turn on a way
            if (s_old < 0)
              s_old = wheel_counter; //! If processing just began

            //! If reserve value was exceeded
            if (wheel_counter - s_old > 24)
              wheel_counter = s_old + Math.Abs(wheel_delta);

            //! Counting of delta
            var deltaP = wheel_counter - s_old;
            // A counter that wrapped: s_old 250, new value 4 gives -246 + 255 = 9.
            if (deltaP < 0)
              deltaP += 255;

            // A counter that jumps more than 24 above the last one is replaced by the last one
            // plus the last delta, e.g. s_old 10, counter 50, wheel_delta 3 gives 13.
            if (deltaP > 255)
              deltaP -= 255;

            //! Noise rejection
            if (deltaP < 32)
              wheel_delta = deltaP;

            // A delta of 32 or more keeps the previous wheel_delta.
            s_old = wheel_counter;

            //! Direction of rotation
            if (((int)MF.SetupDlg.ControlUnit.UnitType & 4) > 0)
            {
                // When the unit type value has the 4 bit set, the direction flag is bit 5 of
                // sample SpaceQuart+1; otherwise it is any set bit among bits 8–15 of the last
                // sample.
                IsDirChange = (RxData[MF.SpaceQuart + 1] >> 5 & 1) != 0;
            }
            else
            {
                IsDirChange = (sbyte)(RxData[RxSamples - 1] >> 8) != 0;
            }

            // Example: wheel_delta 4, TracesPerSec 50, PulsesPerTrace 2 give (4*50/2)/2 = 50.
            MF.WheelTracesPerSec = (int)(wheel_delta*MF.TracesPerSec/MF.PulsesPerTrace)/2;

            //! Too fast wheel indication
            if (MF.WheelTracesPerSec > MF.TracesSpeedTooFast && MF.WheelEnabled)
              MF.Warning.ShowWarning(2);
            else MF.Warning.HideWarning(2);

            // The speed check above ran before this sign change.
            if (IsDirChange) wheel_delta *= -1;

            if (MF.Process == ProcessStatus.Running)
            {
                if (MF.SwitchDS) dS = Sigma/(MF.MySamples/2.0);
                else dS = 0;
                // Each sample is divided before summing: Stacking 4 and samples 100, 104, 96, 100
                // give 25+26+24+25 = 100.
                for (var i = 0; i < MF.MySamples; i++) StackingData[i] += (long) ((RxData[i] - (int) dS)/(float) MF.TracesArray.Stacking);
                CurNStacks += 1;
                CurWheelCounts += wheel_delta;

                // Subtracting instead of zeroing keeps any excess frame count for the next stack.
                if ((int)CurNStacks >= MF.TracesArray.Stacking)
                {
                    TTrace curTrace = null;

                  // Linear mode makes one trace per completed stack.
                  if (MF.SetupThrd != null || !MF.WheelEnabled)//! Linear mode
                  {
                    curTrace = new TTrace(MF.TimeRangeSamples, MF.TracesArray.DataSize);
                    for (var i = 0; i < MF.TimeRangeSamples; i++)
                    {
                      curTrace.SourceData[i] = (int) StackingData[i];
                      if (curTrace.SourceData[i] > MF.max_max - 1) curTrace.SourceData[i] = MF.max_max - 1;
                      if (curTrace.SourceData[i] < -(MF.max_max - 1)) curTrace.SourceData[i] = -(MF.max_max - 1);
                    }
                    //! If a dual unit type then try to get channel no from a flag
                    if (MF.ChannelsQ == 2)
                    {
                      // In dual mode the channel comes from sample RxSamples-2; traces with a
                      // channel other than 0 or 1 are dropped.
                      curTrace.Ch = (byte) RxData[RxSamples - 2];
                    }
                    else curTrace.Ch = 0;

                    //! Add the trace to the storage
                    if (curTrace.Ch == 0 || curTrace.Ch == 1) MF.TracesArray.Add(curTrace);
                  }
                  else//! Wheel mode
                  {
                    // A stack with no wheel counts adds nothing, so a still wheel makes no traces.
                    SumWheelCounts += CurWheelCounts;
                    if (CurWheelCounts != 0)
                    {
                      if (Math.Abs(SumWheelCounts) < MF.PulsesPerTrace)//! If wheel countings are yet small
                      {
                        // This stack adds its share to the partial trace: PulsesPerTrace 4 and
                        // CurWheelCounts 1 give a quarter weight.
                        double ratio = CurWheelCounts / MF.PulsesPerTrace;
                        for (var i = 0; i < MF.TimeRangeSamples; i++)
                        {
                          int value = (int) StackingData[i];

                          if (value > MF.max_max - 1) value = MF.max_max - 1;
                            if (value < -(MF.max_max - 1)) value = -(MF.max_max - 1);
                            GraphArrayTemporary.SourceData[i] += (int) (value * ratio);
                        }
                      }
                      else while (Math.Abs(SumWheelCounts) >= MF.PulsesPerTrace)//! else time to create a trace
                      {
                        curTrace = new TTrace(MF.TimeRangeSamples, MF.TracesArray.DataSize);
                        // Weight is the part of this stack's counts needed to finish the trace,
                        // capped at 1. Example: PulsesPerTrace 4, earlier sum 3, CurWheelCounts 2:
                        // the sum is 5, ratio (4-5+2)/4 = 0.25, the trace is a quarter of the
                        // stack plus the partial, the sum falls to 1, the leftover 0.25 of the
                        // stack seeds the next partial, and the loop ends.
                        double ratio = (MF.PulsesPerTrace - Math.Abs(SumWheelCounts) + Math.Abs(CurWheelCounts)) / MF.PulsesPerTrace;
                        if( ratio > 1 ) ratio = 1;
                        
                        // Going backward the partial is subtracted, and Add lowers Distance.
                        if (SumWheelCounts < 0) curTrace.Backward = true;
                        else curTrace.Backward = false;
                        for (var i = 0; i < MF.TimeRangeSamples; i++)
                        {
                          int value = (int) StackingData[i];
                          if (curTrace.Backward)
                            curTrace.SourceData[i] = (int)(value * ratio - GraphArrayTemporary.SourceData[i]);
                          else
                            curTrace.SourceData[i] = (int) (value * ratio + GraphArrayTemporary.SourceData[i]);
                          if (curTrace.SourceData[i] > MF.max_max - 1) curTrace.SourceData[i] = MF.max_max - 1;
                          if (curTrace.SourceData[i] < -(MF.max_max - 1)) curTrace.SourceData[i] = -(MF.max_max - 1);
                        }
                        curTrace.Ch = 0;

                        //! Add the trace to the storage
                        MF.TracesArray.Add(curTrace);

                        if (SumWheelCounts > 0) SumWheelCounts -= MF.PulsesPerTrace;
                        else SumWheelCounts += MF.PulsesPerTrace;
                        // If one or more full traces remain in the sum, the partial is cleared and
                        // the loop emits again.
                        ratio = SumWheelCounts / MF.PulsesPerTrace;
                        for (var i = 0; i < MF.TimeRangeSamples; i++)
                          if (Math.Abs(ratio) < 1)
                            GraphArrayTemporary.SourceData[i] = (int)(StackingData[i] * ratio);
                          else GraphArrayTemporary.SourceData[i] = 0;

                      }//! cycle
                    }//! if (CurWheelCounts != 0)
                  }//! if Wheel mode

                  CurNStacks -= MF.TracesArray.Stacking;
                  // Cleared over all RxSamples entries, not only MySamples.
                  for (var i = 0; i < RxSamples; i++) StackingData[i] = 0;
                  CurWheelCounts = 0;

                }//! if (CurNStacks >= MF.TracesArray.Stacking)
              }//! if (MF.Process == ProcessStatus.Running)


            // Short pause between frames.
            Thread.Sleep(5);
          }
          } while (restart);
        }
      }
      catch (ArgumentNullException)
      {
        // Exceptions map to error codes: ArgumentNull 2, Socket 1, IO 3, Timeout 6, OutOfMemory
        // 91, anything else 99 with its message.
        ExceptionHandler(2);
      }
      catch (SocketException)
      {
        ExceptionHandler(1);
      }
      catch (System.IO.IOException)
      {
        ExceptionHandler(3);
      }
      catch (TimeoutException)
      {
        ExceptionHandler(6);
      }
      catch (OutOfMemoryException)
      {
        ExceptionHandler(91);
      }
      catch (Exception e)
      {
        ExceptionHandler(99, e.Message);      // We need to stop execution!
      }
      finally
      {
        // The connection is released on every way out, not only after a normal stop.
        if (stream != null) stream.Close();
        if (client != null) client.Close();
      }

      return;
    }

    //---------------------------------------------------------------------------------------------
    public void RequestStop()
    {
      _terminated = true;
    }

    //---------------------------------------------------------------------------------------------
    public void ExceptionHandler(int ErrorCode)
    {
      // Codes with fixed text need no message.
      ExceptionHandler(ErrorCode, "");
    }

    //---------------------------------------------------------------------------------------------
    public void ExceptionHandler(int ErrorCode, string ErrorMessage)
    {
      #region Стоп линии
      // The drawing thread is asked to stop, given up to 100 ms, aborted and dropped.
      MF.DrawThrdObj.HideWaitMode();
      MF.DrawThrdObj.RequestStop();

      if (MF.DrawThrd != null)
      {
        MF.DrawThrd.Join(100);
        MF.DrawThrd.Abort();
        MF.DrawThrd = null;
      }

      if (MF.GPSThrdObj != null)
      {
        MF.GPSThrdObj.RequestStop();
        MF.GPSThrdObj.Stop();
      }

      if (MF.RecThrd != null)
      {
        // Makes Execute's loop end at its next check; the reference is dropped without Abort.
        RequestStop();
        MF.RecThrd.Join(100);
        MF.RecThrd = null;
      }
      #endregion

      var messagebox = "";

      #region Обычный месседж боксы
      // Codes 0–4 mean connection loss, 5 Bluetooth, 6 timeout, 10–89 a corrupted setup file named
      // after unit type ErrorCode-10 (12 names type value 2), 91 memory; any other code, such as 7
      // or 90, shows ErrorMessage, which the one-argument overload leaves empty.
      if (ErrorCode <= 4)
        messagebox = "Can't establish or lost connection to the remote device! (Error code " + ErrorCode + ")";
      else if (ErrorCode == 5)
        messagebox = "Can't establish or lost connection to the Bluetooth device! (Error code " + ErrorCode + ")";
      else if (ErrorCode == 6)
        messagebox = "Remoute device is not responding (TimeOut occured)! (Error code " + ErrorCode + ")";
      else if (ErrorCode >= 10 && ErrorCode < 90)
        messagebox = "Setup settings file " + ((TGPRUnitType)(ErrorCode - 10)) + ".xml is corrupted! (Error code " + ErrorCode + ")";
      else if (ErrorCode == 91)
        messagebox = "Insufficient memory! (Error code " + ErrorCode + ")";
      else
        messagebox = ErrorMessage + " (Error code " + ErrorCode + ")";

      // Blocks the calling thread, often the receive thread, until dismissed.
      MessageBox.Show(messagebox, "PrismMobile", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1); 
      #endregion

      //! radargram recording stop
      MF.Process = ProcessStatus.Stopped;

      // Recording stops so the Running branch no longer stacks traces.
      MF.DisableMenus();
    }
  }
}
