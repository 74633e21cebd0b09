using System;
using System.Windows.Forms;
using System.Threading;

namespace PrismPPC
{
	/// <summary>
	/// Class for threading autodelay calibration
	/// </summary>
	public class TAutoDelayThread
	{
	Setup SD;
	TGPRUnit ControlUnit;
	int IterCount;
	int limit;
	int pulsedelay;
	int devider;
	private Thread InternalThrd;
	public TTrace Ptr;
	//for not to use variables from Setup
	TControlUnitExchange CUE;
	//for stoping the thread
    private volatile bool _terminated;
	
	/// <summary>
	/// Saves the current settings, forces a fixed tuning setup, and starts the search thread only
	/// if the first tune command is accepted.
	/// </summary>
	public TAutoDelayThread(Setup sd, int ic)
		{
		SD = sd;
		IterCount = ic;
		ControlUnit = SD.ControlUnit;
		CUE = new TControlUnitExchange(ControlUnit);
		//the first step - tune it
		//transmitter
		ControlUnit.usStacking = 1;
		ControlUnit.REGIME = TRegime.Signal;
		ControlUnit.SelectedChannel.SelectedHPF = THPFState.OFF;
		ControlUnit.SelectedChannel.PulseDelay = 0;
		ControlUnit.Gain.GainPointsCount = 2;
		// The starting gain depends on antenna frequency: 24 for 2000, otherwise 18. Both points
		// are set equal for a flat gain.
		if (ControlUnit.SelectedChannel.SelectedAntenna.Frequency == 2000f)
			ControlUnit.Gain.GainPoints[0] = 24;
		else
			ControlUnit.Gain.GainPoints[0] = 18;
		ControlUnit.Gain.GainPoints[1] = ControlUnit.Gain.GainPoints[0];
		ControlUnit.Gain.RebuildGainFunction();
		//receiver
		if (ControlUnit.usSelectedChannelMode == TChannelMode.Double)
			limit = 16;
		else
			limit = 32;
		// Set unit up
		if (Tune(ControlUnit, false))
			{
			//delay before starting
			for (int i=0; i < 10; i++)
				SD.MF.autoEvent.WaitOne(500,false);
			// Start a thread to interract with furrethr autodelay tuning.
			ResumeTerminateVar();
			InternalThrd = new Thread(new ThreadStart(Execute));
			InternalThrd.Start();
			}
		else
			RequestStop();
		//-----
		//main vars
		Ptr = null;
		}//---Constructor End---
		
		/// <summary>
		/// Returns false when the receiver thread is absent or disconnected. With WaitForResponce,
		/// it pumps UI events for up to 30 s until the command is sent.
		/// </summary>
		bool Tune(TGPRUnit cu, bool WaitForResponce)
			{
		    DateTime start1 = DateTime.Now; 
		    TimeSpan ts1;
		    bool res;
			if (SD.MF.RecThrdObj != null)
				{
				if (SD.MF.RecThrdObj.Connected)
	    			{
	    			SD.MF.RecThrdObj.TransmitterMessage = cu.TuneCommand;
					SD.MF.RecThrdObj.NeedSynchro = cu.NeedSynchro;
	    			//write standart setuping
	    			if (cu.NeedSynchro)
	    				{
						SD.MF.RecThrdObj.CommandReplyLength = 1;
						SD.MF.RecThrdObj.NeedZeroTuneAfterReply = false;
						}
					SD.MF.RecThrdObj.SendTransmitterMessage = true;
	    			//wait for finishin tune
	    			//wait for 30 secs maximum
	    			if (WaitForResponce)
		    			{
				    	ts1 = (DateTime.Now - start1);
						// ts1.Seconds is only the seconds component of the elapsed time, not the
						// total seconds.
						while (SD.MF.RecThrdObj.SendTransmitterMessage && (ts1.Seconds < 30))
		    				{
		    				try	//if closing
		    					{
		    					Application.DoEvents();
								ts1 = (DateTime.Now - start1);
								}
							catch (Exception)
								{
								SD.MF.RecThrdObj.ExceptionHandler(4);
								return false;
								}
		    				}//---While End ---
		    			}
	    			//at this point standart setuping writed to device
	    			//write setuping information to received traces
					SD.MF.ApplySetupSettings(cu);
					//---
			    	res = true;
					}
				else
					res = false;
				}
			else
				res = false;
			return res;
			}//---Tune() End---
			
		/// <summary>
		/// Raises the pulse delay from 60 until the first sample above the limit falls at index
		/// 9-11. The remaining iterations restart the search. The original settings are restored at
		/// the end.
		/// </summary>
		public void Execute()
			{
			int res, amplitude, i, j, l, m, n;
			int iteration = 0;
			bool found, UpStart;
			found = false;
			while (iteration < IterCount && !found && !_terminated)
				{
				// Starting pulse delay for our tuning cycle.
				pulsedelay = 60; //minimum
				//---
				ControlUnit.SelectedChannel.PulseDelay = pulsedelay;
				if (!Tune(ControlUnit, true))
					{
					RequestStop();
					break;
					}//---If End---
				//---
				devider = 0;
				UpStart = false;
				m = 0; 
				l = 0; 
				n = 0;
			    // Awaiting for first result.
			    if (SD.MF.autoEvent.WaitOne())
			    	{
					while (pulsedelay < 1024 && !found && !_terminated)
						{
						//write standart setuping
						ControlUnit.SelectedChannel.PulseDelay = pulsedelay;
						if (!Tune(ControlUnit, true))
							{
							RequestStop();
							break;
							}//---If End---
						// Skip 2 Measure for better stability
						SD.MF.autoEvent.WaitOne();
						SD.MF.autoEvent.WaitOne();
						// Awaiting for result after setting pulse delay.
			    		if (SD.MF.autoEvent.WaitOne())
			    			{
			    			SD.Invoke(SD.myDelegate, new object[] { pulsedelay });
							//Getting trace from stack
			    			lock (SD.MF.TracesArray)
			    			if (SD.MF.TracesArray.TracesQueue.Count > 0)
			    				Ptr = SD.MF.TracesArray.TracesQueue.Peek();
			    			else
			    				Ptr = null;
							//---
							if (Ptr != null)
								{
							// Searching for peak
								i = 0;
				    			for (j = 0; j < ControlUnit.SelectedChannel.TimeRangeSamples; j++)
									{
									// The sample is gained and clipped to max_max, then scaled to
									// ±255. i is the first index above the limit, and 0 when none
									// is found.
									res=(int)(Ptr.SourceData[j]*ControlUnit.Gain.GainFunction[j]);
							    	if(res > SD.MF.max_max)	res=SD.MF.max_max;
							    	if(res < -1*SD.MF.max_max)	res=-1*SD.MF.max_max;
									amplitude = (int)((double)res/SD.MF.max_max*255);
					    			if (amplitude > 255)	amplitude = 255;
						    		if (Math.Abs(amplitude) > limit)
						    			{
						    			i = j;
						    			break;
						    			}//---If End---
						    		}//---For End---
						    	//--
						    	if ((i <= 11) && (i >= 9))
							    	found = true;
								else
						    		{
									// After more than two large back-steps, the delay is pushed to
									// 2048, which ends the inner loop.
									if (m > 2)	pulsedelay = 2048;
									if ((i == 0) && (!UpStart))
										{
										// Step sizes shrink by devider, which stays 0 here, so the
										// full steps apply.
										pulsedelay += (20 >> devider);
										n = 0;
										}
									else
										{
										if (i >= 80)
											pulsedelay += (14 >> devider);
										else
										if ((i < 80) && (i >= 50))
											pulsedelay += (8 >> devider);
										else
										if ((i < 50) && (i >= 30))
											pulsedelay += (4 >> devider);
										else
										if ((i < 30) && (i >= 20))
											pulsedelay += (2 >> devider);
										else
										if ((i < 20) && (i > 11))
											pulsedelay ++;
										else
										if ((i < 9) && (i >= 5))
											{
											l++;
											if (l > 4)
												{
												pulsedelay -= 20;
												l = 0;
												}
											else
												pulsedelay --;
											}
										else
										if ((i < 5) && (i > 0))
											{
											pulsedelay -= 20;
											m++;
											}
										else
										if (i == 0)
											{
											n++;
											pulsedelay -= 20;
											}
										// After two consecutive no-peak results the next one
										// climbs again; otherwise UpStart blocks the climb.
										if (n > 1)
											UpStart = false;
										else
											UpStart = true;
						    			}
						    		}
								//clear cur tr
								SD.MF.TracesArray.ClearArray();
								}//---If - not null End---
							}//---If - done waiting' End---
			    		else	//not waitig owr result
							{
							// With no result, the delay is set to 1024 and iteration to IterCount, so
							// both loops end.
							pulsedelay = 1024;
							iteration = IterCount;
			    			}//---Else End---
			    		}//---If - For Cycle' End---
				    }//---If - Main Cycle' End---
				else
					iteration = IterCount;
				iteration++;
				}//---While - Main Cycle' End---
			//---
			CUE.SetBackSettings(ControlUnit);
			//sending results
			SD.Invoke(SD.CloseDelegate, new object[] { found, pulsedelay });
			//Reset device to default
			Tune(SD.ControlUnit, false);
			}//---Execute() End---
			
		/// <summary>
		/// Also restores the saved settings at once, so a stopped tune does not leave test settings
		/// active.
		/// </summary>
		public void RequestStop()
			{
			_terminated = true;
			CUE.SetBackSettings(ControlUnit);
			}//---RequestStop() End---
		
		public void ResumeTerminateVar()
			{
			_terminated = false;
			}//---ResumeTerminateVar() End---
		
		public bool TerminateStatuss()
			{
			return _terminated;
			}//---TerminateStatuss() End---
		}//---TAutoDelayThread Class End---
}//---namespace PrismPPC End---
