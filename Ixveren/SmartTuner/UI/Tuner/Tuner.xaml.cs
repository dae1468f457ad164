/*
 * Shows the inserted optic's identity and current channel, and lets the user pick a target channel
 * and start a tune through MainController. The constructor subscribes to MainController events.
 * MainController raises them through Application.Current.Dispatcher.Invoke, so the handlers run on
 * the UI thread and update controls directly. The channelGrid field is the shared state:
 * UpdateOpticInfo sets it from the optic, Reset clears it, and the channel text and tune button
 * only act when it is set. Tuning state and the TX checkbox are locked while a tune runs and
 * unlocked when MainController reports success or failure.
 */
using Ixveren.SmartTuner.Optic;
using log4net;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Ixveren.SmartTuner.UI.Tuner
{
    /// <summary>
    /// UI for controlling tuning
    /// </summary>
    public partial class Tuner : Page
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null means no optic is shown. UpdateSelectedChannelText then shows empty text, and
        /// TunerButton_Click logs a warning instead of tuning.
        /// </summary>
        ChannelGrid channelGrid = null;

        public Tuner()
        {
            //Initialize local UI contents
            InitializeComponent();
            // Running Reset before subscribing makes the page start with N/A text and disabled
            // tuning controls until an OpticDetected event arrives.
            Reset();

            //Attach the UI controller to the event invoker
            SmartTuner.MainController.Instance.CoderNotFound += OnCoderNotFound;
            SmartTuner.MainController.Instance.OpticNotDetected += OnOpticNotDetected; 
            SmartTuner.MainController.Instance.TooManyOptics += OnTooManyOptics;
            SmartTuner.MainController.Instance.OpticDetected += OnOpticDetected;
            SmartTuner.MainController.Instance.TuningStarted += OnTuningStarted;
            SmartTuner.MainController.Instance.TuningSucceeded += OnTuningSucceeded;
            SmartTuner.MainController.Instance.TuningFailed += OnTuningFailed;
        }

        void Reset()
        {
            channelGrid = null;
            //Reset the UI when detection/tuning fails
            txtSerialNumber.Text = "N/A";
            txtPartNumber.Text = "N/A";
            txtVendor.Text = "N/A";

            txtITUChannel.Text = "N/A";
            txtWavelength.Text = "N/A";
            txtFrequency.Text = "N/A";
            txtChannelSpacing.Text = "N/A";

            // Both bounds set to 1 collapse the slider to a single value while no grid is loaded.
            slSelectedChannel.Minimum = 1;
            slSelectedChannel.Maximum = 1;
            //Force a text update
            txtSelectedChannel.Text = "";

            //Disable the UI, since there is no optic
            SetTunable(false);
        }

        void UpdateOpticInfo(Optic.IOptic optic)
        {
            // Reset runs first, so a non-tunable optic keeps N/A in the channel fields and leaves
            // the tuning controls disabled.
            Reset();

            channelGrid = optic.TunableChannelGrid;

            //Update static info
            txtSerialNumber.Text = optic.SerialNumber;
            txtPartNumber.Text = optic.PartNumber;
            txtVendor.Text = optic.VendorName;

            //If tunable, update tuner info
            if(optic.IsTunable)
            {
                //Update static tuner info
                txtITUChannel.Text = optic.TunableChannel.ITUChannel;
                txtWavelength.Text = string.Format("{0:0000.##} nm", optic.TunableChannel.WavelengthNM);
                txtFrequency.Text = string.Format("{0:000.##} THz", optic.TunableChannel.FrequencyTHz);
                txtChannelSpacing.Text = string.Format("{0:##0.###} GHz", optic.TunableChannelGrid.SpacingGHz);

                //Update change controls
                slSelectedChannel.Minimum = optic.TunableChannelGrid.First.InternalNumber;
                slSelectedChannel.Maximum = optic.TunableChannelGrid.Last.InternalNumber;
                slSelectedChannel.Value = optic.TunableChannel.InternalNumber;
            }

            // This is called directly so the text matches the new grid even when the slider value
            // did not change.
            UpdateSelectedChannelText();
            SetTunable(optic.IsTunable);
        }

        void SetTunable(bool isTunable)
        {
            slSelectedChannel.IsEnabled = isTunable;
            btnTunerButton.IsEnabled = isTunable;
            btnChannelDown.IsEnabled = isTunable;
            btnChannelUp.IsEnabled = isTunable;
        }

        void SetTuning(bool isTuning)
        {
            // This also locks uxEnableTx, which SetTunable leaves alone, because TuneOptic reads
            // TxEnabled in its finally block to decide whether to switch TX off and keep the optic
            // powered.
            slSelectedChannel.IsEnabled = !isTuning;
            btnChannelDown.IsEnabled = !isTuning;
            btnChannelUp.IsEnabled = !isTuning;
            btnTunerButton.IsEnabled = !isTuning;
            uxEnableTx.IsEnabled = !isTuning;
        }

        private void UpdateSelectedChannelText()
        {
            if (channelGrid != null)
            {
                // The slider holds a double; the cast truncates it to the internal channel number
                // that GetChannel looks up.
                Channel channel = channelGrid.GetChannel((int)slSelectedChannel.Value);
                txtSelectedChannel.Text = string.Format("{0} ({1:0000.##} nm)", channel.ITUChannel, channel.WavelengthNM);
            }
            else
                txtSelectedChannel.Text = "";
        }

        private void slWavelength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            //Update the Wavelength text box
            UpdateSelectedChannelText();
        }

        /// <summary>
        /// Initiate optic tuning
        /// </summary>
        private async void TunerButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (channelGrid == null)
                log.Warn("Tune Optic button clicked with null channel grid");
            else
                await MainController.Instance.TuneOptic(channelGrid.GetChannel((int)slSelectedChannel.Value));
        }

        //---------------------------------------------------
        // Event Handlers
        //---------------------------------------------------
        private void OnCoderNotFound(object sender, EventArgs e)
        {
            Reset();
        }
        private void OnOpticNotDetected(object sender, EventArgs e)
        {
            Reset();
        }

        private void OnTooManyOptics(object sender, EventArgs e)
        {
            Reset();
        }

        private void OnOpticDetected(object sender, MainController.OpticUpdatedEventArgs e)
        {
            UpdateOpticInfo(e.Optic);
        }

        private void OnTuningStarted(object sender, MainController.TuningEventArgs e)
        {
            SetTuning(true);
        }

        private void OnTuningSucceeded(object sender, MainController.OpticUpdatedEventArgs e)
        {
            // UpdateOpticInfo refreshes the shown channel after the tune, and SetTuning(false)
            // then unlocks the controls, including uxEnableTx.
            UpdateOpticInfo(e.Optic);
            SetTuning(false);
        }

        private void OnTuningFailed(object sender, MainController.ExceptionEventArgs e)
        {
            // Only the controls are unlocked; the displayed optic info stays as it was before the
            // failed tune.
            SetTuning(false);
        }

        private void btnChannelDown_Click(object sender, RoutedEventArgs e)
        {
            // The step is clamped at Minimum, so with Minimum 1, Value 1 and SmallChange 1 the
            // value stays 1.
            slSelectedChannel.Value = Math.Max(slSelectedChannel.Minimum, slSelectedChannel.Value - slSelectedChannel.SmallChange);
        }

        private void btnChannelUp_Click(object sender, RoutedEventArgs e)
        {
            slSelectedChannel.Value = Math.Min(slSelectedChannel.Maximum, slSelectedChannel.Value + slSelectedChannel.SmallChange);
        }

        private void uxEnableTx_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state counts as TX off.
            Coder.CoderController.Instance.TxEnabled = uxEnableTx.IsChecked ?? false;
        }
    }
}
