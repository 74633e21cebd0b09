/*
 * Snapshots a unit's stacking, regime, high-pass filter, pulse delay and first two gain points
 * when constructed, and SetBackSettings writes those saved values back onto a unit, so temporary
 * tuning changes can be undone afterwards.
 */
namespace PrismPPC
{
	public class TControlUnitExchange
	{
		public int usStacking;
		public TRegime REGIME;
		public THPFState SelectedHPF;
		public int t_DELAY;
		public byte GainPointsCount;
		public byte GainPoints0;
		public byte GainPoints1;
		public TControlUnitExchange(
			TGPRUnit ControlUnit
			)
			{
			usStacking = ControlUnit.usStacking;
			REGIME = ControlUnit.REGIME;
			SelectedHPF = ControlUnit.SelectedChannel.SelectedHPF;
			t_DELAY = ControlUnit.SelectedChannel.PulseDelay;
			GainPointsCount = ControlUnit.Gain.GainPointsCount;
			GainPoints0 = ControlUnit.Gain.GainPoints[0];
			GainPoints1 = ControlUnit.Gain.GainPoints[1];
			}//---Constructor End---
			
		/// <summary>
		/// Only the saved fields are written back; GainFunction is not rebuilt here, so any caller
		/// relying on it must rebuild it after this call.
		/// </summary>
		public void SetBackSettings(TGPRUnit ControlUnit)
			{
			ControlUnit.usStacking = usStacking;
			ControlUnit.REGIME = REGIME;
			ControlUnit.SelectedChannel.SelectedHPF = SelectedHPF;
			ControlUnit.SelectedChannel.PulseDelay = t_DELAY;
			ControlUnit.Gain.GainPoints[0] = GainPoints0;
			ControlUnit.Gain.GainPoints[1] = GainPoints1;
			ControlUnit.Gain.GainPointsCount = GainPointsCount;
			}//---SetBackSettings() End---
		}//---TControlUnitExchange Class End---
}//---namespace PrismPPC End---
