/*
 * Gives a Xamarin.Forms element a long-press gesture on Android. A LongClick handler on the native
 * control, or on the container when there is no control, runs the command and parameter read from
 * the shared LongPress attached properties. When a ScrollView ancestor scrolls, the handler is
 * removed and a 250 ms timer polls until scrolling has been quiet for a full interval, then adds
 * it back, so a press that turns into a scroll does not run the command.
 */
using Android.Views;
using System;
using Xamarin.Forms;
using DalraBex.Mobile.Common.Effects;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("DalraBex.Mobile")]
[assembly: ExportEffect(typeof(VelleVex.Droid.Effects.LongPress), "LongPress")]

namespace VelleVex.Droid.Effects
{
    public class LongPress : PlatformEffect
    {
        /// <summary>
        /// True while Control_LongClick is subscribed; AttachEvents and DetachEvents check it so
        /// the handler is never added or removed twice.
        /// </summary>
        bool _attached;
        bool _scrolling;
        /// <summary>
        /// Set while a ScrollCheck timer runs, so a burst of Scrolled events starts only one timer.
        /// </summary>
        bool _timerStarted;
        readonly TimeSpan _scrollEventCheckInterval = TimeSpan.FromMilliseconds(250);
        DateTime _lastScrollEvent;
        ScrollView _scrollView;

        public static new void Initialize()
        {
        }

        protected override void OnAttached()
        {
            AttachEvents();

            if (_scrollView == null)
            {
                // The walk tests each ancestor's parent, so the nearest ScrollView it can match is
                // the element's grandparent; the first match is kept and subscribed until
                // OnDetached.
                for (var parent = Element?.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.Parent is ScrollView scrollView)
                    {
                        _scrollView = scrollView;
                        _scrollView.Scrolled += OnScrolled;
                        break;
                    }
                }
            }
        }

        protected override void OnDetached()
        {
            DetachEvents();

            if (_scrollView != null)
                _scrollView.Scrolled -= OnScrolled;
        }

        void OnScrolled(object sender, ScrolledEventArgs e)
        {
            // This allows us to not raise the long press while scrolling

            _scrolling = true;
            // Each scroll event pushes this time forward, extending the quiet period ScrollCheck
            // waits for.
            _lastScrollEvent = DateTime.Now;

            if (!_timerStarted)
            {
                _timerStarted = true;
                DetachEvents();
                Device.StartTimer(_scrollEventCheckInterval, ScrollCheck);
            }
        }

        /// <summary>
        /// Device.StartTimer repeats while this returns true. Example: scrolls at 0 and 200 ms; the
        /// check at 250 ms sees 250 &lt; 450 and continues, and the check at 500 ms finds it quiet
        /// and reattaches.
        /// </summary>
        bool ScrollCheck()
        {
            // If the last scroll event was too recent, keep checking; otherwise,
            // stop checking and attach the event handler.

            if (DateTime.Now < _lastScrollEvent.Add(_scrollEventCheckInterval))
            {
                return true;
            }

            _scrolling = false;
            _timerStarted = false;

            AttachEvents();
            return false;
        }

        void Control_LongClick(object sender, Android.Views.View.LongClickEventArgs e)
        {
            // Covers a long click raised after scrolling began but before the handler was removed.
            if (_scrolling)
            {
                return;
            }

            DalraBex.Mobile.Common.Effects.LongPress.GetCommand(Element)?.Execute(DalraBex.Mobile.Common.Effects.LongPress.GetCommandParameter(Element));
        }

        void AttachEvents()
        {
            try
            {
                if (!_attached)
                {
                    if (Control != null)
                    {
                        Control.LongClickable = true;
                        Control.LongClick += Control_LongClick;
                    }
                    else
                    {
                        Container.LongClickable = true;
                        Container.LongClick += Control_LongClick;
                    }

                    _attached = true;
                }
            }
            catch { }
        }

        void DetachEvents()
        {
            try 
            {
                if (_attached)
                {
                    if (Control != null)
                    {
                        Control.LongClickable = true;
                        Control.LongClick -= Control_LongClick;
                    }
                    else
                    {
                        Container.LongClickable = true;
                        Container.LongClick -= Control_LongClick;
                    }

                    _attached = false;
                }
            }
            catch { }
        }
    }

}
