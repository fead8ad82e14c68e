/*
 * A WebView with a bindable Uri that holds at most one parameterless callback and one string
 * callback. Callers register each callback and later invoke it. An exception thrown by either
 * callback goes to App.TrackError instead of propagating to the caller.
 */
using System;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace TelriLor
{
    public class HybridWebView : WebView
    {
        Action<string> straction;
        Action action;

        public static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public void RegisterAction(Action callback)
        {
            // Registering again replaces the earlier callback of the same kind.
            action = callback;
        }

        public void RegisterAction(Action<string> callback)
        {
            straction = callback;
        }

        public void Cleanup()
        {
            // Clearing both callbacks turns later InvokeAction calls into no-ops.
            action = null;
            straction = null;
        }

        public void InvokeAction(string data)
        {
            // Null data is ignored and the string callback is not called.
            if (straction == null || data == null)
            {
                // No action, do nothing.
                return;
            }
            // Perform action.
            try
            {
                straction(data);
            }
            catch (Exception ex)
            {
                App.TrackError(ex);
            }
        }
        public void InvokeAction()
        {
            try
            {
                if (action != null)
                    action();
            }
            catch (Exception ex)
            {
                App.TrackError(ex);
            }
        }
    }
}
