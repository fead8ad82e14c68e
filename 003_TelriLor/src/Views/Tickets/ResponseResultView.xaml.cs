/*
 * Shows the outcome of an action as a text message plus an animation file, both picked from one
 * enum value passed to SetSuccess. The view keeps no state of its own; each call overwrites the
 * label text, animation file and loop flag together.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResponseResultView : ContentView
    {
        public ResponseResultView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each value selects a message, animation file and loop setting in SetSuccess.
        /// </summary>
        public enum Animations
        {
            Queued,
            Success,
            Error,
            NoInternet,
            Routed
        }

        /// <summary>
        /// Handles failure outcomes as well as success, so the name does not limit which values
        /// callers may pass.
        /// </summary>
        public void SetSuccess(Animations animation)
        {
            switch (animation)
            {
                // Queued and Routed loop their animations, while Success and the failure cases
                // play once.
                case Animations.Queued:
                    resultLbl.Text = "Failed to send response. Queued it for later.";
                    AnimationView.Animation = "success_yellow.json";
                    AnimationView.Loop = true;
                    break;
                case Animations.Success:
                    resultLbl.Text = "Response Successful";
                    AnimationView.Animation = "success.json";
                    AnimationView.Loop = false;
                    break;
                case Animations.Routed:
                    resultLbl.Text = "Reroute Successful";
                    AnimationView.Animation = "success_reroute.json";
                    AnimationView.Loop = true;
                    break;
                case Animations.NoInternet:
                    resultLbl.Text = "Could not perform action, make sure you are connected to the internet.";
                    AnimationView.Animation = "error.json";
                    AnimationView.Loop = false;
                    break;
                // Error and any value outside the listed cases end here, using the same error
                // animation as NoInternet but a generic retry message.
                default:
                    resultLbl.Text = "Action failed. Please try again.";
                    AnimationView.Animation = "error.json";
                    AnimationView.Loop = false;
                    break;
            }
        }
    }
}
