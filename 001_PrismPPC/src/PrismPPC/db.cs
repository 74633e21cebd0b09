/*
 * Keeps a control unit's settings as a tree, serializes it to XML, and turns it into a device
 * command string. TGPRUnit owns an array of TChannel, each TChannel a list of TAntenna, and each
 * TAntenna one TTuneData per time-range index. ReInit loads type-specific defaults and rebuilds
 * the channels. Setters ignore out-of-range values and push derived values downward: sample counts
 * go from unit to channels and gain, and time ranges go from channel to selected antenna. Each
 * level writes and reads nested XML elements in one fixed order, so every Load must read exactly
 * what the matching Save wrote.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace PrismPPC
{
    /// <summary>
    /// Per-time-range tuning data: one delay value, with a default and a persisted XML form.
    /// </summary>
    public class TTuneData
    {
        private int t_delay;
        /// <summary>
        /// The setter silently keeps the old value when given anything outside 0..1023, so the
        /// delay always fits the 10 binary digits TuneCommand emits for it.
        /// </summary>
        public int t_DELAY
        {
            get
            {
                return t_delay;
            }
            set
            {
                if (value < 1024 && value >= 0) t_delay = value;
            }
        }

        /// <summary>
        /// Goes through the setter, so the 500 default is range-checked like any other value.
        /// </summary>
        public TTuneData()
        {
            t_DELAY = 500;
        }

        #region SaveData, LoadData
        /// <summary>
        /// Writes a single &lt;t_Delay&gt; element; the caller supplies any enclosing element
        /// (TAntenna wraps it in TD0, TD1, ...).
        /// </summary>
        public void SaveData(XmlWriter wr)
        {
            wr.WriteElementString("t_Delay", XmlConvert.ToString(t_DELAY));
        }
        /// <summary>
        /// Expects the reader positioned at &lt;t_Delay&gt; and consumes it. Any parse or position
        /// error returns false, and the reader may be left inside the element. The caller turns
        /// that into an exception.
        /// </summary>
        public bool LoadData(XmlReader rd)
        {
            try
            {
                rd.ReadStartElement("t_Delay");
                // An out-of-range number is parsed but dropped by the setter, so the previous
                // delay stays and the method still returns true.
                t_DELAY = XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }

    /// <summary>
    /// One antenna's settings: identity, type flags, and a time-range state machine. TimeRange is
    /// the requested value. SelectedTimeRangeIndex picks a preset or custom slot. CurrentTimeRange
    /// and TuneTimeRange are the values derived from that slot. TD holds separate tuning data for
    /// each slot.
    /// </summary>
    public class TAntenna
    {
        public string Name;
        public double Frequency;
        public TAntennaType Type;
        public TAntennaShielded Shielded;
        public double Offset;

        private int timerange;

        private int MaxTimeRange;
        private int TimeRangeQuantity;
        private int selectedtimerange;
        private int tunetimerange;
        private int customtimerange;
        private int currenttimerange;
        /// <summary>
        /// Sized to the time-range count given to the constructor; SelectedTD indexes it with
        /// selectedtimerange.
        /// </summary>
        private TTuneData[] TD;

        /// <summary>
        /// Accepts 1..MaxTimeRange and records it as the custom range too. It then chooses a slot
        /// through SelectedTimeRangeIndex, which recomputes CurrentTimeRange and TuneTimeRange, so
        /// the three stay consistent.
        /// </summary>
        public int TimeRange
        {
            get
            {
                return timerange;
            }
            set
            {
                if (value > 0 && value <= MaxTimeRange)
                {
                    timerange = value;
                    customtimerange = value;
                    // Piton and Other antennas have only two slots: index 1 when the value equals
                    // the maximum, otherwise the custom index 0.
                    if ((Type == TAntennaType.Piton) || (Type == TAntennaType.Other))
                    {
                        if (timerange == MaxTimeRange) SelectedTimeRangeIndex = 1; else SelectedTimeRangeIndex = 0;
                    }
                    else
                    {
                        // Other antennas map an exact preset value to its slot (for example, 300
                        // goes to index 4). Any other value goes to the custom slot 0, which
                        // rounds it up to the next preset.
                        if (timerange == 50) SelectedTimeRangeIndex = 1;
                        else if (timerange == 100) SelectedTimeRangeIndex = 2;
                        else if (timerange == 200) SelectedTimeRangeIndex = 3;
                        else if (timerange == 300) SelectedTimeRangeIndex = 4;
                        else if (timerange == 500) SelectedTimeRangeIndex = 5;
                        else if (timerange == 800) SelectedTimeRangeIndex = 6;
                        else if (timerange == 1200) SelectedTimeRangeIndex = 7;
                        else if (timerange == 2000) SelectedTimeRangeIndex = 8;                        
                        else SelectedTimeRangeIndex = 0;
                    }
                }
            }
        }

        public int CurrentTimeRange
        {
            get
            {
                return currenttimerange;
            }
        }

        /// <summary>
        /// The setter only checks the upper bound against TimeRangeQuantity. It then derives
        /// currenttimerange (in the same units as TimeRange) and tunetimerange (the code later
        /// encoded by TuneCommand).
        /// </summary>
        public int SelectedTimeRangeIndex
        {
            get
            {
                return selectedtimerange;
            }
            set
            {
                if (value < TimeRangeQuantity)
                {                    
                    selectedtimerange = value;
                    // Slot 0 is the custom range. With only two slots, it always runs at the
                    // maximum range with tune code 1.
                    if (value == 0)
                    {
                        if (TimeRangeQuantity == 2)
                        {
                            tunetimerange = 1;
                            currenttimerange = MaxTimeRange;
                        }
                        else
                        {
                            // Rounds TimeRange up to the next preset strictly above it. For
                            // example, TimeRange 150 gives currenttimerange 200 and tunetimerange
                            // 3, and an exact 100 reaching this branch gives 200. At 2000 or
                            // above, no branch matches and the previous derived values stay.
                            if (TimeRange >= 0 && TimeRange < 50) { currenttimerange = 50; tunetimerange = 1; }
                            else if (TimeRange >= 50 && TimeRange < 100) { currenttimerange = 100; tunetimerange = 2; }
                            else if (TimeRange >= 100 && TimeRange < 200) { currenttimerange = 200; tunetimerange = 3; }
                            else if (TimeRange >= 200 && TimeRange < 300) { currenttimerange = 300; tunetimerange = 4; }
                            else if (TimeRange >= 300 && TimeRange < 500) { currenttimerange = 500; tunetimerange = 5; }
                            else if (TimeRange >= 500 && TimeRange < 800) { currenttimerange = 800; tunetimerange = 6; }
                            else if (TimeRange >= 800 && TimeRange < 1200) { currenttimerange = 1200; tunetimerange = 7; }
                            else if (TimeRange >= 1200 && TimeRange < 2000) { currenttimerange = 2000; tunetimerange = 8; }
                        }
                    }
                    else
                    {
                        // In preset slots, the tune code equals the slot index; only the range
                        // itself depends on antenna type.
                        if ((Type == TAntennaType.Piton) || (Type == TAntennaType.Other))
                        {
                            tunetimerange = value;
                            currenttimerange = MaxTimeRange;
                        }
                        else
                        {
                            tunetimerange = value;
                            // Preset table for non-Piton/Other antennas: index 1..8 maps to
                            // 50..2000. An index above 8 keeps the previous currenttimerange.
                            switch (value)
                            {
                                case 1: currenttimerange = 50; break;
                                case 2: currenttimerange = 100; break;
                                case 3: currenttimerange = 200; break;
                                case 4: currenttimerange = 300; break;
                                case 5: currenttimerange = 500; break;
                                case 6: currenttimerange = 800; break;
                                case 7: currenttimerange = 1200; break;
                                case 8: currenttimerange = 2000; break;                             
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always 1 or higher when set by the code above. TuneCommand subtracts 1 and sends the low
        /// three bits.
        /// </summary>
        public int TuneTimeRange
        {
            get
            {
                return tunetimerange;
            }
        }

        /// <summary>
        /// The value last requested through TimeRange. TChannel divides CurrentTimeRange by it to
        /// scale its sample count.
        /// </summary>
        public int CustomTimeRange
        {
            get
            {
                return customtimerange;
            }
        }

        /// <summary>
        /// Tuning data of the active slot, so each antenna keeps a separate pulse delay for each
        /// time-range slot.
        /// </summary>
        public TTuneData SelectedTD
        {
            get
            {
                return TD[selectedtimerange];
            }
        }

        /// <summary>
        /// trq and mtr must be set before the first property assignment, because the setters below
        /// read TimeRangeQuantity, MaxTimeRange and Type. A null or empty name becomes "Noname".
        /// </summary>
        public TAntenna(int trq, int mtr, string nm)
        {
            TimeRangeQuantity = trq;
            MaxTimeRange = mtr;
            TD = new TTuneData[trq];

            if ((nm == null) || (nm == "")) Name = "Noname"; else Name = nm;
            Frequency = 1000;
            Type = TAntennaType.Surface;
            Shielded = TAntennaShielded.Shielded;
            Offset = 0;
            for (int i = 0; i < trq; i++)
            {
                TD[i] = new TTuneData();
            }

            // Runs while timerange is still 0, so with more than two slots it starts at 50 with
            // tune code 1. The next line then moves it to the maximum.
            SelectedTimeRangeIndex = 0;
            // For a Surface antenna with maximum 2000, this selects slot 8 and current range 2000.
            // With a two-slot maximum of 1500, it stays in slot 0 at 1500.
            TimeRange = MaxTimeRange;
            customtimerange = MaxTimeRange;
        }

        #region SaveData, LoadData
        /// <summary>
        /// Writes the elements in the exact order LoadData reads them. Enums are stored as their
        /// integer values, and one TD&lt;i&gt; wrapper is written per slot.
        /// </summary>
        public void SaveData(XmlWriter wr)
        {
            wr.WriteElementString("Name", Name);
            wr.WriteElementString("Frequency", XmlConvert.ToString(Frequency));
            wr.WriteElementString("AntennaType", XmlConvert.ToString((int)Type));
            wr.WriteElementString("AntennaShielded", XmlConvert.ToString((int)Shielded));
            wr.WriteElementString("Offset", XmlConvert.ToString(Offset));
            for (int i = 0; i < TimeRangeQuantity; i++)
            {
                // Element names TD0, TD1, ... depend on slot order, so a file saved with a
                // different TimeRangeQuantity will not load.
                wr.WriteStartElement("TD" + XmlConvert.ToString(i));                
                TD[i].SaveData(wr);
                wr.WriteEndElement();
            }
            // Written last so that, on load, the setter sees the already-restored Type and can
            // pick the right slot.
            wr.WriteElementString("TimeRange", XmlConvert.ToString(TimeRange));
            wr.Flush();
            
        }
        /// <summary>
        /// Reads every field in SaveData order. Any missing element, bad number or failed TD load
        /// returns false, leaving fields read so far already assigned.
        /// </summary>
        public bool LoadData(XmlReader rd)
        {
            try
            {
                rd.ReadStartElement("Name");
                Name = rd.ReadString();
                rd.ReadEndElement();
                rd.ReadStartElement("Frequency");
                Frequency = XmlConvert.ToDouble(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("AntennaType");
                // Casts the stored integer back without checking that it names a defined enum
                // member.
                Type = (TAntennaType)XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("AntennaShielded");
                Shielded = (TAntennaShielded)XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("Offset");
                Offset = XmlConvert.ToDouble(rd.ReadString());
                rd.ReadEndElement();
                for (int i = 0; i < TimeRangeQuantity; i++)
                {
                    rd.ReadStartElement("TD" + XmlConvert.ToString(i));
                    // Converts a TTuneData failure into an exception so the outer catch produces
                    // one false result.
                    if (!TD[i].LoadData(rd)) throw new XmlException();
                    rd.ReadEndElement();
                }
                rd.ReadStartElement("TimeRange");
                // Setting TimeRange after Type re-derives the slot, current range and tune code
                // from the loaded data.
                TimeRange = XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }

    /// <summary>
    /// One receiver channel: a list of antennas with one selected, the channel's time range and
    /// derived sample count, the high-pass filter choice, and the pulse delay of the selected
    /// antenna's active slot.
    /// </summary>
    public class TChannel
    {
        private MainForm MF;
        public List<TAntenna> Antennas;
        private int selectedindex;
        private int channelnumber;
        private TAntenna selected;
        public int MaxTimeRange;
        private int TimeRangeQuantity;
        private int timerange; //Time range for selected antenna
        private int timerangesamples; //samples number for main package
        private int mysamples;
        private int HPFquantity;
        private int selectedHPF;
        private THPFType HPFType;

        /// <summary>
        /// Caches the antenna object in selected. Clearing or deleting from Antennas does not
        /// change it until this setter runs again. Only the upper bound is checked.
        /// </summary>
        public int SelectedAntennaIndex
        {
            get
            {
                return selectedindex;
            }
            set
            {
                if (value < Antennas.Count)
                {
                    selectedindex = value;
                    selected = Antennas[value];
                }
            }
        }
        public int ChannelNumber
        {
            get
            {
                return channelnumber;
            }
        }
        public TAntenna SelectedAntenna
        {
            get
            {
                return selected;
            }
        }
        /// <summary>
        /// Accepts 10..MaxTimeRange and forwards the value to the selected antenna. It reads the
        /// antenna's value back so both agree, then recomputes TimeRangeSamples.
        /// </summary>
        public int TimeRange
        {
            get
            {
                return timerange;
            }
            set
            {
                if (value >= 10 && value <= MaxTimeRange)
                {
                    timerange = value;
                    if (selected != null)
                    {
                        selected.TimeRange = value;
                        timerange = selected.TimeRange;
                    }
                    // Needs a selected antenna; ChangeTimeRangeSamples dereferences it.
                    ChangeTimeRangeSamples();
                }
            }
        }
        public int TimeRangeSamples
        {
            get
            {
                return timerangesamples;
            }
        }

        /// <summary>
        /// Setting this rescales TimeRangeSamples immediately, so it also requires a selected
        /// antenna.
        /// </summary>
        public int MySamples
        {
            get
            {
                return mysamples;
            }
            set
            {
                mysamples = value;
                ChangeTimeRangeSamples();
            }
        }

        /// <summary>
        /// Stored as an index below HPFquantity (4 for BuildIn, 5 for Custom and DigitalOnly).
        /// Larger values are ignored.
        /// </summary>
        public THPFState SelectedHPF
        {
            get
            {
                return (THPFState)selectedHPF;
            }
            set
            {
                if ((int)value < HPFquantity) selectedHPF = (int)value;
            }
        }

        /// <summary>
        /// Reads and writes the selected antenna's active TTuneData, so the value changes whenever
        /// the antenna or its time-range slot changes. The setter accepts 1..1023, while TTuneData
        /// itself also allows 0.
        /// </summary>
        public int PulseDelay
        {
            get
            {
                return SelectedAntenna.SelectedTD.t_DELAY;
            }
            set
            {
                if (value > 0 && value < 1024)
                {
                    SelectedAntenna.SelectedTD.t_DELAY = value; 
                }                
            }
        }

        /// <summary>
        /// The order matters. The sample count goes into the field, not the property, because no
        /// antenna exists yet. A default antenna is added and selected before TimeRange runs
        /// ChangeTimeRangeSamples. HPFquantity is set before SelectedHPF, whose setter checks
        /// against it.
        /// </summary>
        public TChannel(MainForm mf, int ChN, THPFType ft, int maxtr, int trq, int ms)
        {
            MF = mf;
            channelnumber = ChN;
            MaxTimeRange = maxtr;
            TimeRangeQuantity = trq;
            mysamples = ms;
            Antennas = new List<TAntenna>();
            Antennas.Add(new TAntenna(TimeRangeQuantity, MaxTimeRange, ""));
            SelectedAntennaIndex = 0;
            TimeRangeQuantity = trq;
            // With a non-Piton default antenna whose maximum is 2000, 50 is a preset, so current
            // and custom ranges are both 50 and TimeRangeSamples equals ms.
            TimeRange = 50;
            HPFType = ft;
            switch (ft)
            {
                case THPFType.BuildIn: HPFquantity = 4; break;
                case THPFType.Custom: HPFquantity = 5; break;
                case THPFType.DigitalOnly: HPFquantity = 5; break;
            }
            SelectedHPF = THPFState.OFF;
            // Applies only to the active slot of the default antenna; its other slots keep the 500
            // default from TTuneData.
            PulseDelay = 512;
        }

        /// <summary>
        /// Scales the displayed sample count by the ratio of the antenna's preset range to the
        /// requested range. For example, current 200, custom 150 and 480 samples give
        /// (int)(200/150*480) = 640.
        /// </summary>
        private void ChangeTimeRangeSamples()
        {
            timerangesamples = (int)((double)SelectedAntenna.CurrentTimeRange / SelectedAntenna.CustomTimeRange * mysamples);
        }

        #region SaveChannel, LoadChannel
        /// <summary>
        /// Wraps everything in Channel&lt;n&gt;, using this channel's number, in the exact order
        /// LoadChannel reads it. PulseDelay is the selected antenna's active-slot value; each
        /// antenna also writes all of its slots.
        /// </summary>
        public void SaveChannel(XmlWriter wr)
        {
            wr.WriteStartElement("Channel" + XmlConvert.ToString(channelnumber));
            wr.WriteElementString("TimeRange", XmlConvert.ToString(TimeRange));
            wr.WriteElementString("HPF", XmlConvert.ToString((int)SelectedHPF));
            wr.WriteElementString("PulseDelay", XmlConvert.ToString(PulseDelay));
            wr.WriteElementString("AntennasCount", XmlConvert.ToString(Antennas.Count));
            for (int i = 0; i < Antennas.Count; i++)
            {
                wr.WriteStartElement("Antenna" + XmlConvert.ToString(i));
                Antennas[i].SaveData(wr);
                wr.WriteEndElement();
            }
            wr.WriteElementString("SelectedIndex", XmlConvert.ToString(SelectedAntennaIndex));
            wr.WriteEndElement();
            wr.Flush();
        }
        /// <summary>
        /// Restores the channel from the layout SaveChannel writes. HPF and PulseDelay are applied
        /// first. The antenna list is then rebuilt and selected, and the saved time range is
        /// applied last. A false result can leave the list partly rebuilt.
        /// </summary>
        public bool LoadChannel(XmlReader rd)
        {
            try
            {
                rd.ReadStartElement("Channel" + XmlConvert.ToString(channelnumber));
                rd.ReadStartElement("TimeRange");
                // Held in a local until the antennas are loaded, so it reaches the loaded selected
                // antenna rather than the default one.
                int tr = XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("HPF");
                SelectedHPF = (THPFState)XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("PulseDelay");
                PulseDelay = XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                rd.ReadStartElement("AntennasCount");
                int ac = XmlConvert.ToInt32(rd.ReadString());
                rd.ReadEndElement();
                ClearAntennas();
                TAntenna TA;
                for (int i = 0; i < ac; i++)
                {
                    rd.ReadStartElement("Antenna" + XmlConvert.ToString(i));
                    // New antennas use this channel's slot count and maximum. These must match the
                    // saved file, or the TD<i> reads fail.
                    TA = new TAntenna(TimeRangeQuantity, MaxTimeRange, "");
                    if (!TA.LoadData(rd)) throw new XmlException();
                    AddAntenna(TA);
                    rd.ReadEndElement();
                }
                rd.ReadStartElement("SelectedIndex");
                // Out-of-range indexes are ignored by the setter, keeping the previous selected
                // antenna object.
                SelectedAntennaIndex = XmlConvert.ToInt32(rd.ReadString());
                TimeRange = tr;
                rd.ReadEndElement();
                rd.ReadEndElement();
                // Pushes the channel's validated time range back into the selected antenna once
                // more, after both end elements are consumed.
                selected.TimeRange = TimeRange;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }        
        #endregion SaveChannel, LoadChannel
        #region ClearAntennas, AddAntenna, DeleteAntenna
        public void ClearAntennas()
        {
            Antennas.Clear();
        }
        public void AddAntenna(TAntenna ant)
        {
            Antennas.Add(ant);
        }
        /// <summary>
        /// Removes by position without changing selectedindex or the cached selected antenna.
        /// </summary>
        public void DeleteAntenna(int index)
        {
            Antennas.RemoveAt(index);
        }
        public int AntennasCount()
        {
            return Antennas.Count;
        }
        #endregion
    }

    /// <summary>
    /// The top-level unit model. ReInit fills type-dependent limits (the sdf fields) and user
    /// settings (the us fields) and builds the channels. Settings are saved to and loaded from
    /// FileName, and TuneCommand builds the command for the selected channel.
    /// </summary>
    public class TGPRUnit
    {
        public string UnitName;
        public TGPRUnitType UnitType;
        private MainForm MF;
        private string FileName;

        public TRegime REGIME;
        public TGainFunction Gain;
        public int sdfSamplesQuantity;
        public THPFType sdfHPFType;
        public bool sdfIsPulseDelay;
        public int sdfTimeRangeQuantity;
        public int sdfMaxTimeRange;
        public bool sdfBattery;

        public bool sdfCables;

        public int usMedium;
        public double usPermitivity;
        public TCables usCables;
        public int TracesPerSec;

        /// <summary>
        /// samples is the requested count, rxsamples mirrors it, and mysamples is the usable count
        /// pushed to channels and gain.
        /// </summary>
        private int samples;
        private int rxsamples;
        private int mysamples;

        public bool NeedSynchro;

        public int usStacking;
        public TChannel[] Channels;
        private int uschannelquantity;
        public TChannelMode usSelectedChannelMode;
        private int selectedchannel;
        private bool battery;
        private string BufStr;

        public int RxSamples
        {
            get
            {
                return rxsamples;
            }
        }
        public int MySamples
        {
            get
            {
                return mysamples;
            }
        }
        /// <summary>
        /// Accepts 1..2047. For example, 512 gives mysamples 512 on UTSI1 and 512 - 512/16 = 480 on
        /// other types. The result is pushed into every existing channel and into Gain.
        /// </summary>
        public int usSamples
        {
            get
            {
                return samples;
            }
            set
            {
                if (value > 0 && value < 2048)
                {
                    samples = value;
                    rxsamples = samples;
                    // Depends on UnitType, which is why ReInit and LoadSettings set the type
                    // before the sample count.
                    if (UnitType == TGPRUnitType.UTSI1) mysamples = samples; else mysamples = samples - (samples >> 4);
                    if (Channels != null)
                    {
                        for (int Cn = 0; Cn < uschannelquantity; Cn++)
                        {
                            Channels[Cn].MySamples = mysamples;
                        }
                    }
                    // Gain is null during the first ReInit; it is created at the end of ReInit
                    // with the sample count computed here.
                    if (Gain != null) Gain.MySamples = mysamples;
                }
            }
        }
        public TChannel SelectedChannel
        {
            get
            {
                return Channels[selectedchannel];
            }
        }
        /// <summary>
        /// Sets the channel's range, then copies the channel's rescaled TimeRangeSamples into Gain
        /// so the gain curve covers the same span.
        /// </summary>
        public int TimeRange
        {
            get
            {
                if (SelectedChannel != null) return SelectedChannel.TimeRange; else return 0;
            }
            set
            {
                if (SelectedChannel != null)
                {
                    SelectedChannel.TimeRange = value;
                    if (Gain != null) Gain.TimeRangeSamples = SelectedChannel.TimeRangeSamples;
                }
            }
        }

        /// <summary>
        /// Indexed by (int)REGIME in TuneCommand, so REGIME's integer value must be 0, 1 or 2.
        /// </summary>
        private string[] Regims = new string[] { "0110", "1010", "1001" };

        /// <summary>
        /// Replaces every channel with a fresh one built from the current sdf fields and mysamples.
        /// Previous channels and their antennas are discarded, so those fields must be set before
        /// this runs.
        /// </summary>
        public int usChannelQuantity
        {
            get
            {
                return uschannelquantity;
            }
            set
            {
                uschannelquantity = value;
                Channels = new TChannel[value];
                for (int Cn = 0; Cn < value; Cn++)
                {
                    Channels[Cn] = new TChannel(MF, Cn, sdfHPFType, sdfMaxTimeRange, sdfTimeRangeQuantity, mysamples);
                }
            }
        }

        /// <summary>
        /// Only the upper bound is checked; SelectedChannel indexes Channels with the stored value.
        /// </summary>
        public int usSelectedChannel
        {
            get
            {
                return selectedchannel;
            }
            set
            {
                if (value < usChannelQuantity) selectedchannel = value;
            }
        }

        /// <summary>
        /// Can only be true on unit types whose sdfBattery is set; other types read false
        /// regardless of what is assigned.
        /// </summary>
        public bool Battery
        {
            get
            {
                return battery;
            }
            set
            {
                if (sdfBattery) battery = value; else battery = false;
            }
        }

        /// <summary>
        /// Builds "T " followed by 32 characters of '0' or '1' on every read. In order: regime-off
        /// flag, cables flag, three tune-code bits, two sample-count bits, one mode bit, 000, two
        /// HPF bits, 000, a four-character regime pattern, two mode bits, and ten pulse-delay bits.
        /// Multi-bit fields are written least significant bit first.
        /// </summary>
        public string TuneCommand
        {
            get
            {
                BufStr = "T ";
                // '1' only when REGIME is OFF, so TransmitterOFF changes this first digit.
                if (REGIME == TRegime.OFF) BufStr += "1"; else BufStr += "0";
                if (sdfCables)
                {
                    if (usCables == TCables.Combined) BufStr += "1"; else BufStr += "0";
                }
                else
                    BufStr += "1";
                int i = 0, num = 1;
                // Sends TuneTimeRange - 1 as three bits, low bit first. For example, tune code 5
                // gives 4, which is written "001".
                for (; i < 3; i++, num *= 2)
                {
                    if (((SelectedChannel.SelectedAntenna.TuneTimeRange - 1) & num) == 0) BufStr += "0"; else BufStr += "1";
                }
                // Only 128, 256, 512 and 1024 have their own codes; any other sample count is sent
                // the same as 512 ("01").
                switch (usSamples)
                {
                    case 128: BufStr += "00"; break;
                    case 256: BufStr += "10"; break;
                    case 512: BufStr += "01"; break;
                    case 1024: BufStr += "11"; break;
                    default: BufStr += "01"; break;
                }
                // First mode field: a single digit that is '1' for Double, Circle and Tx2Rx1.
                switch (usSelectedChannelMode)
                {
                    case TChannelMode.Channel1:
                        BufStr += "0";
                        break;
                    case TChannelMode.Channel2:
                        BufStr += "0";
                        break;
                    case TChannelMode.Double:
                        BufStr += "1";
                        break;
                    case TChannelMode.Circle:
                        BufStr += "1";
                        break;
                    case TChannelMode.Tx1Rx2:
                        BufStr += "0";
                        break;
                    case TChannelMode.Tx2Rx1:
                        BufStr += "1";
                        break;
                    default: BufStr += "0";
                        break;
                }
                BufStr += "000";
                i = 0;
                num = 1;
                for (; i < 2; i++, num *= 2)
                {
                    // Sends only the low two bits of the HPF index, low bit first. For example,
                    // index 2 gives "01", and index 4 gives "00".
                    if (((int)SelectedChannel.SelectedHPF & num) == 0) BufStr += "0"; else BufStr += "1";
                }
                BufStr += "000";
                BufStr += Regims[(int)REGIME];
                // Second mode field: two digits that distinguish Channel1, Channel2, the
                // Double/Circle pair and the Tx/Rx pair.
                switch (usSelectedChannelMode)
                {
                    case TChannelMode.Channel1:
                        BufStr += "00";
                        break;
                    case TChannelMode.Channel2:
                        BufStr += "01";
                        break;
                    case TChannelMode.Double:
                        BufStr += "10";
                        break;
                    case TChannelMode.Circle:
                        BufStr += "10";
                        break;
                    case TChannelMode.Tx1Rx2:
                        BufStr += "11";
                        break;
                    case TChannelMode.Tx2Rx1:
                        BufStr += "11";
                        break;
                    default: BufStr += "00";
                        break;
                }
                i = 0;
                num = 1;
                // Ten bits of the pulse delay, low bit first. For example, 512 gives "0000000001";
                // the 1..1023 range checks keep higher bits unused.
                for (; i < 10; i++, num *= 2)
                {
                    if ((SelectedChannel.PulseDelay & num) == 0) BufStr += "0"; else BufStr += "1";
                }
                return BufStr;
            }
        }
        #region Constructors, ReInit
        /// <summary>
        /// MF must be set before ReInit, which reads MF.HomeDir when no file name is given.
        /// </summary>
        public TGPRUnit(MainForm mf, string fn, TGPRUnitType ut, TRegime RG)
        {
            MF = mf;
            ReInit(fn, ut, RG);
        }
        #endregion
        #region TransmitterOFF
        /// <summary>
        /// Resets the unit to the defaults of type ut, rebuilds all channels, and keeps an existing
        /// Gain object. Inside each case, the sdf limits are set before usSamples, and everything
        /// before usChannelQuantity, because those setters read them.
        /// </summary>
        public void ReInit(string fn, TGPRUnitType ut, TRegime RG)
        {
            int ChQ;
            string FN;
            // Set first: the usSamples setter below derives the sample count from the type.
            UnitType = ut;
            switch (ut)
            {
                case TGPRUnitType.SINGLE1:
                    UnitName = "Zond-12e GPR Single Channel";
                    FN = "single1";
                    sdfHPFType = THPFType.Custom;
                    sdfMaxTimeRange = 2000;
                    sdfTimeRangeQuantity = 9;
                    sdfIsPulseDelay = true;
                    sdfBattery = false;
                    usCables = TCables.Combined;
                    sdfCables = true;
                    sdfSamplesQuantity = 1;
                    // Each case's usSamples assignment runs the setter, so mysamples is already
                    // derived from the new UnitType when the channels are created below.
                    usSamples = 512;
                    TracesPerSec = 56;
                    ChQ = 1;
                    NeedSynchro = false;
                    break;
                case TGPRUnitType.PYTHON3:
                case TGPRUnitType.PYTHON3bis:
                    if (ut == TGPRUnitType.PYTHON3)
                    {
                        UnitName = "Python-3 GPR";
                        FN = "python";
                        sdfMaxTimeRange = 1500;
                    }
                    else
                    {
                        UnitName = "Python-3bis GPR";
                        FN = "python3bis";
                        sdfMaxTimeRange = 2500;
                    }
                    sdfHPFType = THPFType.DigitalOnly;
                    sdfTimeRangeQuantity = 2;
                    sdfIsPulseDelay = false;
                    sdfBattery = true;
                    sdfCables = false;
                    sdfSamplesQuantity = 1;
                    usSamples = 1024;
                    TracesPerSec = 41;
                    ChQ = 1;
                    NeedSynchro = true;
                    break;
                case TGPRUnitType.DOUBLE1:
                    UnitName = "Zond-12e GPR Double Channel";
                    FN = "double1";
                    sdfHPFType = THPFType.Custom;
                    sdfMaxTimeRange = 2000;
                    sdfTimeRangeQuantity = 9;
                    sdfIsPulseDelay = true;
                    sdfBattery = false;
                    sdfCables = false;
                    sdfSamplesQuantity = 1;
                    usSamples = 512;
                    TracesPerSec = 80;
                    ChQ = 2;
                    NeedSynchro = false;
                    break;
                case TGPRUnitType.DOUBLE2:
                    UnitName = "Zond-12e GPR Double Channel";
                    FN = "double2";
                    sdfHPFType = THPFType.Custom;
                    sdfMaxTimeRange = 2000;
                    sdfTimeRangeQuantity = 9;
                    sdfIsPulseDelay = true;
                    sdfBattery = false;
                    sdfCables = false;
                    sdfSamplesQuantity = 1;
                    usSamples = 512;
                    TracesPerSec = 80;
                    ChQ = 2;
                    NeedSynchro = false;
                    break;
                case TGPRUnitType.DOUBLE9:
                case TGPRUnitType.DUAL10:
                    UnitName = "Zond-12e GPR Advanced";
                    if (ut == TGPRUnitType.DUAL10) FN = "dual10"; else FN = "double9";
                    sdfHPFType = THPFType.Custom;
                    sdfMaxTimeRange = 2000;
                    sdfTimeRangeQuantity = 9;
                    sdfIsPulseDelay = true;
                    sdfBattery = true;
                    sdfCables = false;
                    sdfSamplesQuantity = 4;
                    usSamples = 512;
                    TracesPerSec = 80;
                    ChQ = 4;
                    NeedSynchro = true;
                    break;
                case TGPRUnitType.UTSI1:
                    UnitName = "Utsi Electronics GroundVue";
                    FN = "utsi1";
                    sdfHPFType = THPFType.DigitalOnly;
                    sdfMaxTimeRange = 1600;
                    sdfTimeRangeQuantity = 2;
                    sdfIsPulseDelay = false;
                    sdfBattery = false;
                    sdfCables = false;
                    sdfSamplesQuantity = 1;
                    usSamples = 512;
                    TracesPerSec = 4;
                    ChQ = 1;
                    NeedSynchro = false;
                    break;
                default:
                    UnitName = "Noname";
                    FN = "noname";
                    sdfHPFType = THPFType.DigitalOnly;
                    sdfMaxTimeRange = 2000;
                    sdfTimeRangeQuantity = 2;
                    sdfIsPulseDelay = false;
                    sdfBattery = false;
                    sdfCables = false;
                    sdfSamplesQuantity = 1;
                    usSamples = 512;
                    TracesPerSec = 56;
                    ChQ = 1;
                    NeedSynchro = false;
                    break;
            }
            // Without a given name, the file is MF.HomeDir plus the type's short name and ".xml",
            // for example HomeDir + "single1.xml".
            if ((fn != null) && (fn != "")) FileName = fn; else FileName = MF.HomeDir + FN + ".xml";
            usChannelQuantity = ChQ;
            usSelectedChannelMode = TChannelMode.Channel1;
            usSelectedChannel = 0;
            UnitType = ut;
            usMedium = 3;
            usPermitivity = 5;
            usStacking = 1;
            REGIME = RG;
            // Goes through the setter, so it ends up true only on types whose sdfBattery was set
            // above.
            Battery = true;
            // Created only once, so later ReInit calls reuse the same gain object, whose sample
            // count the usSamples setter has already updated.
            if (Gain == null) Gain = new TGainFunction(mysamples, SelectedChannel.TimeRangeSamples);
        }

        /// <summary>
        /// Only changes the stored regime; TuneCommand must be read again to produce the changed
        /// command.
        /// </summary>
        public void TransmitterOFF()
        {
            REGIME = TRegime.OFF;
        }

        /// <summary>
        /// Returns the same fixed text for every channel index.
        /// </summary>
        public string GetSettingsInfo(int ChIndex)
        {
            return "PrismMobile 1.04";
        }

        /// <summary>
        /// Overwrites FileName with a GPRUnit root element whose children follow the exact order
        /// LoadSettings reads. sdfCables, TracesPerSec and NeedSynchro are not written, and the
        /// channels are written in index order.
        /// </summary>
        public void SaveSettings()
        {
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Indent = true;
            ws.OmitXmlDeclaration = true;
            ws.NewLineOnAttributes = false;
            XmlWriter wr = XmlWriter.Create(FileName, ws);
            wr.WriteStartElement("GPRUnit");
            wr.WriteElementString("UnitName", UnitName);
            wr.WriteElementString("UnitType", XmlConvert.ToString((int)UnitType));
            wr.WriteElementString("Medium", XmlConvert.ToString(usMedium));
            wr.WriteElementString("Permitivity", XmlConvert.ToString(usPermitivity));
            wr.WriteElementString("Samples", XmlConvert.ToString(usSamples));
            wr.WriteElementString("Stacking", XmlConvert.ToString(usStacking));
            wr.WriteStartElement("SetupDialogFields");
            wr.WriteElementString("sdfSamplesQuantity", XmlConvert.ToString(sdfSamplesQuantity));
            wr.WriteElementString("sdfHPFType", XmlConvert.ToString((int)sdfHPFType));
            wr.WriteElementString("sdfIsPulseDelay", XmlConvert.ToString(sdfIsPulseDelay));
            wr.WriteElementString("sdfMaxTimeRange", XmlConvert.ToString(sdfMaxTimeRange));
            wr.WriteElementString("sdfTimeRangeQuantity", XmlConvert.ToString(sdfTimeRangeQuantity));
            wr.WriteElementString("sdfBattery", XmlConvert.ToString(sdfBattery));
            wr.WriteEndElement();
            wr.WriteElementString("SelectedChannelMode", XmlConvert.ToString((int)usSelectedChannelMode));
            wr.WriteElementString("ChannelQuantity", XmlConvert.ToString(usChannelQuantity));
            // Each channel writes its own Channel<n> element with its antennas and tuning data.
            for (var k = 0; k < usChannelQuantity; k++) Channels[k].SaveChannel(wr);
            wr.WriteElementString("SelectedChannel", XmlConvert.ToString(usSelectedChannel));
            wr.WriteElementString("Battery", XmlConvert.ToString(Battery));
            wr.WriteEndElement();
            wr.Flush();
            wr.Close();
        }

        /// <summary>
        /// Reads FileName in SaveSettings order and returns true on success. On any failure it
        /// calls ReInit and returns false. In both cases NeedSynchro is recomputed from UnitType at
        /// the end.
        /// </summary>
        public bool LoadSettings()
        {
            TGPRUnitType SavedTypeUnit = UnitType;
            bool Result;
            try
            {
                XmlReader rd = XmlReader.Create(FileName);
                try
                {
                    // Moves onto the first node before ReadStartElement checks for the GPRUnit
                    // root.
                    rd.Read();
                    rd.ReadStartElement("GPRUnit");
                    rd.ReadStartElement("UnitName");
                    UnitName = rd.ReadString();
                    rd.ReadEndElement();
                    rd.ReadStartElement("UnitType");
                    SavedTypeUnit = (TGPRUnitType)XmlConvert.ToInt32(rd.ReadString());
                    // A saved type sharing no bits with DOUBLE9 is taken as-is. Otherwise, a unit
                    // currently of type DUAL10 keeps that type, and the name is forced to the
                    // Advanced name.
                    if ((SavedTypeUnit & TGPRUnitType.DOUBLE9) == 0) UnitType = SavedTypeUnit; else
                    {
                        if (UnitType != TGPRUnitType.DUAL10) UnitType = SavedTypeUnit;
                        UnitName = "Zond-12e GPR Advanced";
                    }
                    rd.ReadEndElement();
                    rd.ReadStartElement("Medium");
                    usMedium = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("Permitivity");
                    usPermitivity = XmlConvert.ToDouble(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("Samples");
                    // Read after UnitType so the setter derives mysamples with the loaded type.
                    usSamples = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("Stacking");
                    usStacking = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("SetupDialogFields");
                    rd.ReadStartElement("sdfSamplesQuantity");
                    sdfSamplesQuantity = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("sdfHPFType");
                    sdfHPFType = (THPFType)XmlConvert.ToInt32(rd.ReadString());
                    // The element is still consumed so the reader stays in step, but channels
                    // created below are built with BuildIn and so allow four HPF states.
                    sdfHPFType = THPFType.BuildIn; //GPR2 crush bug
                    rd.ReadEndElement();
                    rd.ReadStartElement("sdfIsPulseDelay");
                    sdfIsPulseDelay = XmlConvert.ToBoolean(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("sdfMaxTimeRange");
                    sdfMaxTimeRange = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("sdfTimeRangeQuantity");
                    sdfTimeRangeQuantity = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("sdfBattery");
                    sdfBattery = XmlConvert.ToBoolean(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadEndElement();
                    rd.ReadStartElement("SelectedChannelMode");
                    usSelectedChannelMode = (TChannelMode)XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("ChannelQuantity");
                    // Recreates the channels from the sdf values just loaded. The loop below then
                    // fills them in index order from the Channel<n> elements.
                    usChannelQuantity = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    for (int i = 0; i < usChannelQuantity; i++)
                        if (!Channels[i].LoadChannel(rd)) throw new XmlException();
                    rd.ReadStartElement("SelectedChannel");
                    usSelectedChannel = XmlConvert.ToInt32(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadStartElement("Battery");
                    Battery = XmlConvert.ToBoolean(rd.ReadString());
                    rd.ReadEndElement();
                    rd.ReadEndElement();

                    Result = true;
                }
                finally
                {
                    rd.Close();
                }
            }
            catch (Exception)
            {
                // On any read or parse failure, the settings revert to the defaults for the type
                // read so far, and the file name stays. The type is the unit's own if the file
                // failed before UnitType was read. Fields loaded before the failure are overwritten.
                ReInit(FileName, SavedTypeUnit, TRegime.OFF);
                Result = false;
            }
            // Overrides the NeedSynchro value from the type defaults. It is set whenever UnitType
            // has bit 4 or bit 8 set, whether or not loading succeeded.
            if (((int)UnitType & 4) > 0 || ((int)UnitType & 8) > 0) NeedSynchro = true; else NeedSynchro = false;
            return Result;
        }

        /// <summary>
        /// Returns a CRLF-separated summary of the unit and the selected channel. It uses
        /// MF.SetupDlg to turn medium, stacking, antenna and HPF indexes into text; the last line
        /// has no trailing line break.
        /// </summary>
        public override string ToString()
        {
            string Result;
            Result = "Control unit: " + UnitName + "\r\n";
            Result += "Unit type: " + UnitType.ToString() + "\r\n";
            Result += "Sounding medium: " + MF.SetupDlg.GetMediumText(usMedium) + "\r\n";
            Result += "Samples: " + usSamples.ToString() + "\r\n";
            Result += "Stacking: " + MF.SetupDlg.GetStackingText(usStacking) + "\r\n";
            // Types with bit 8 set skip the cables and channel-mode lines. SINGLE1 shows cables.
            // DOUBLE1, DOUBLE2 and types with bit 4 set show the channel mode.
            if (((int)UnitType & 8) > 0)
            {
            }
            else
                if (UnitType == TGPRUnitType.SINGLE1)
                {
                    Result += "Cables: " + usCables.ToString() + "\r\n";
                }
                else
                    if (UnitType == TGPRUnitType.DOUBLE1 || UnitType == TGPRUnitType.DOUBLE2 || ((int)UnitType & 4) > 0)
                    {
                        Result += "Channel mode: " + usSelectedChannelMode.ToString() + "\r\n";
                        // The channel number is added only in the Circle and Double modes.
                        if (usSelectedChannelMode == TChannelMode.Circle || usSelectedChannelMode == TChannelMode.Double)
                            Result += "Channel number: " + SelectedChannel.ChannelNumber.ToString() + "\r\n";
                    }
            Result += "Antenna: " + MF.SetupDlg.GetAntennaText(SelectedChannel.SelectedAntennaIndex) + "\r\n";
            Result += "Time range: " + TimeRange.ToString() + " ns\r\n";
            Result += "High pass filter: " + MF.SetupDlg.GetHPFText((int)SelectedChannel.SelectedHPF);
            Result += "\r\nPulse delay: " + SelectedChannel.PulseDelay.ToString();
            return Result;
        }
        #endregion TransmitterOFF, SaveSettings, LoadSettings

    }
}
