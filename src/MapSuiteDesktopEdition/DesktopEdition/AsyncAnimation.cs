/*
 * Drives a timer-based, step-by-step animation across a shared set of registered AsyncDrawingMap
 * instances. ActivateAsyncAnimation resets the state, rebuilds each map's animation overlays and
 * creates an unarmed System.Threading.Timer. AnimStart, OnTime and the step methods then move
 * _animationProgress and push each step first to the AnimTimer callback on the UI thread, then to
 * every map's UpdateTimeStep and refresh. The timer is rearmed as a one-shot after each tick, so
 * the next step is scheduled only after the current drawing has been waited on. All state is
 * static and shared by every map, and the map list is copied under a lock before each loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MapSuite.DesktopEdition
{
	public static class AsyncAnimationManager
	{
		public const string AnimationLegendColumnName = "Legend";

		/// <summary>
		/// Registered maps. They are read only through the AnimationAsyncMaps snapshot, so a loop
		/// never runs over a list that is being replaced.
		/// </summary>
		private static readonly List<AsyncDrawingMap> _animationAsyncMaps = new List<AsyncDrawingMap>();
		private static readonly Object AnimationMapsLock = new Object();
		private static Timer _timer;
		/// <summary>
		/// Index of the current time step. It is -1 after activation with firstTimeStep false, so
		/// that AnimStart's pre-increment lands on step 0.
		/// </summary>
		private static int _animationProgress;
		private static int _totalNoOfTimestep;
		/// <summary>
		/// Delay between steps in milliseconds. The speed methods write it and the timer thread
		/// reads it.
		/// </summary>
		private static volatile int _timeStepInterval;
		internal static volatile bool AnimationOngoing;
		internal static volatile bool AnimationActivated;

		/// <summary>
		/// Called with the step number on the first map's UI thread, through FireAnimOnTimer.
		/// </summary>
		public static TimerCallback AnimTimer;

		public static event EventHandler<EventArgs> AnimationFinished;

		public static bool AsyncAnimationActivated
		{
			get { return AnimationActivated; }
		}

		private static AsyncDrawingMap[] AnimationAsyncMaps
		{
			get
			{
				Monitor.Enter(AnimationMapsLock);
				var asyncMaps = _animationAsyncMaps.ToArray();
				Monitor.Exit(AnimationMapsLock);
				return asyncMaps;
			}
		}

		/// <summary>
		/// Actions done in async animation must be synchronized with AnimationTask synchronized code which executed every timestep
		/// </summary>

		public static void RegisterAsyncAnimationMaps(IList<AsyncDrawingMap> maps)
		{
			// A running animation is switched off first, so the old maps' overlays and timer are
			// reset before the list is replaced.
			if (AsyncAnimationActivated)
				ActivateAsyncAnimation(false);

			Monitor.Enter(AnimationMapsLock);
			_animationAsyncMaps.Clear();
			// A null argument just clears the registration.
			if(maps != null)
				_animationAsyncMaps.AddRange(maps);
			Monitor.Exit(AnimationMapsLock);
		}

		private static void AbortMapsAsyncDrawingIfAny()
		{
			//Synchronize with animation task if running
			foreach (AsyncDrawingMap animationMap in AnimationAsyncMaps)
				animationMap.AbortAsyncDrawingIfAny();
		}

		public static void ActivateAsyncAnimation(bool enable, int totalNoOfTimestep = 0,
			int timerIntervalInMilliSeconds = 1000, bool firstTimeStep = true)
		{
			// A previous timer is discarded, so each activation starts with a fresh timer that is
			// not armed.
			if (_timer != null)
			{
				_timer.Dispose();
				_timer = null;
			}
			AnimationActivated = enable;
			ResetAnimationStatus();
			AbortMapsAsyncDrawingIfAny();

			foreach (AsyncDrawingMap asyncMap in AnimationAsyncMaps)
			{
				// Each map is first switched off and only then re-enabled, so a reactivation
				// starts from cleared overlays and legend styles.
				asyncMap.ActivateDiffAnimationDrawing(false);
				asyncMap.EnableLegendStyle(false);
				asyncMap.RegisterAsyncAnimationOverlays(enable);
				if (enable)
				{
					asyncMap.ActivateDiffAnimationDrawing(true);
					asyncMap.EnableLegendStyle(true);
				}
			}
			if (enable)
			{
				foreach (AsyncDrawingMap asyncMap in AnimationAsyncMaps)
				{
					// The Contains check keeps the adornment overlay from being added twice across
					// reactivations. It is refreshed together with the first step.
					if (!asyncMap.RefreshWhenAnimationActivate.Contains(asyncMap.AdornmentOverlay))
						asyncMap.RefreshWhenAnimationActivate.Add(asyncMap.AdornmentOverlay);
				}

				// No due time is given, so the timer does not fire until AnimStart calls Change.
				_timer = new Timer(OnTime);
				_timeStepInterval = timerIntervalInMilliSeconds;
				_totalNoOfTimestep = totalNoOfTimestep;

				if(AnimationAsyncMaps.Length > 0)
				{
					// When true, step 0 is shown with the UI callback and progress stays 0, so
					// AnimStart moves to step 1. When false, only the maps are updated and
					// progress drops to -1, so AnimStart shows step 0 with the callback.
					if (firstTimeStep)
						UpdateTimeStep(_animationProgress, true);
					else
					{
						UpdateMapsTimeStep(_animationProgress, true);
						_animationProgress--;
					}
				}
				else
					_animationProgress--;
			}
			else	//Cleanup Animation
			{
				// With zero steps, GotoTimeStep rejects every index.
				_totalNoOfTimestep = 0;
			}
		}

		private static void WaitMapsAsyncDrawingEnd(int millisecondsTimeout = -1)
		{
			foreach (AsyncDrawingMap animationMap in AnimationAsyncMaps)
				animationMap.WaitAsyncDrawingEnd(millisecondsTimeout);
		}

		private static void OnTime(object data)
		{
			// Waits with no timeout for every map's background drawing, so steps never overlap an
			// unfinished drawing.
			WaitMapsAsyncDrawingEnd();

			// Required for AnimStop() could be called just before TimerCallback after reset is done
			if (!AnimationOngoing)
				return;

			// For example, with 10 steps and progress 9, the test 10 <= 10 holds: the animation
			// stops, AnimStop redraws step 0, and AnimationFinished fires.
			if (_totalNoOfTimestep <= _animationProgress + 1)
			{
				AnimStop();
				if (AnimationFinished != null)
					AnimationFinished(null, new EventArgs());
			}
			else
			{
				// The timer is rearmed only if still ongoing, because a pause during
				// UpdateTimeStep clears AnimationOngoing.
				UpdateTimeStep(++_animationProgress, false);
				if (_timer != null)
					if (AnimationOngoing)
						_timer.Change(_timeStepInterval, Timeout.Infinite);
			}
		}

		private static void FireAnimOnTimer(int stepSqn)
		{
			// Re-enters itself through the first map's Invoke so AnimTimer runs on that control's
			// UI thread. With no maps it is called directly.
			if (AnimationAsyncMaps.Length > 0 && AnimationAsyncMaps[0].InvokeRequired)
				AnimationAsyncMaps[0].Invoke((Action)(() => FireAnimOnTimer(stepSqn)));
			else if (AnimTimer != null)
				AnimTimer(stepSqn);
		}

		private static bool GotoTimeStep(int timeStepSqn)
		{
			// Refused while playing, and for indexes outside 0 to total-1.
			if (AnimationOngoing || timeStepSqn < 0 || _totalNoOfTimestep <= timeStepSqn)
				return false;

			WaitMapsAsyncDrawingEnd();
			UpdateTimeStep(timeStepSqn, false);
			return true;
		}

		private static void UpdateTimeStep(int stepSqn, bool refreshOverlays = false)
		{
			// Sync. with UI thread first
			FireAnimOnTimer(stepSqn);

			// The maps are updated only after the UI callback has returned.
			UpdateMapsTimeStep(stepSqn, refreshOverlays);
		}

		private static void UpdateMapsTimeStep(int stepSqn, bool refreshOverlays = false)
		{
			List<AsyncDrawingMap> toBeRefreshedMaps = new List<AsyncDrawingMap>();
			// The first pass computes the diff features on every map; UpdateTimeStep returns false
			// when a map has no GetTimeStepInfo. Only maps that returned true are refreshed in the
			// second pass.
			foreach (AsyncDrawingMap asyncMap in AnimationAsyncMaps)
				if (asyncMap.UpdateTimeStep(stepSqn))
					toBeRefreshedMaps.Add(asyncMap);

			foreach (AsyncDrawingMap asyncMap in toBeRefreshedMaps)
				asyncMap.UpdateTimeStepMapRefresh(stepSqn, refreshOverlays);
		}

		private static void ResetAnimationStatus()
		{
			_animationProgress = 0;
			AnimationOngoing = false;
			// The timer is stopped but kept, so a later AnimStart can rearm it.
			if (_timer != null)
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		private static void AnimationWholeRefresh(bool wholeRefresh = true)
		{
			foreach (AsyncDrawingMap asyncMap in AnimationAsyncMaps)
				asyncMap.AnimationWholeRefresh = wholeRefresh;
		}

		public static bool AnimStart()
		{
			if (AnimationActivated && !AnimationOngoing)
			{
				WaitMapsAsyncDrawingEnd();

				AnimationOngoing = true;
				// Playback draws only the changed (diff) features; AnimStop restores whole
				// refreshes.
				AnimationWholeRefresh(false);
				UpdateTimeStep(++_animationProgress, false);
				if (_timer != null)
					_timer.Change(_timeStepInterval, Timeout.Infinite);

				return true;
			}

			return false;
		}

		public static bool AnimPause()
		{
			if (AnimationActivated && AnimationOngoing)
			{
				if (_timer != null)
					_timer.Change(Timeout.Infinite, Timeout.Infinite);
				AnimationOngoing = false;

				return true;
			}
			return false;
		}

		public static bool AnimStop()
		{
			if (AnimationActivated)
			{
				ResetAnimationStatus();
				WaitMapsAsyncDrawingEnd();

				// Progress was reset to 0 above, so stopping redraws step 0.
				UpdateTimeStep(_animationProgress, false);
				AnimationWholeRefresh(true);

				return true;
			}
			return false;
		}

		public static bool AnimStepForward()
		{
			if (AnimationActivated && !AnimationOngoing)
			{
				AnimationWholeRefresh(false);
				// Progress moves only if GotoTimeStep accepted the target step.
				if (GotoTimeStep(_animationProgress + 1))
				{
					_animationProgress++;
				}
			}
			return false;
		}

		public static bool AnimStepBackward()
		{
			if (AnimationActivated && !AnimationOngoing)
			{
				AnimationWholeRefresh(false);
				if (GotoTimeStep(_animationProgress - 1))
				{
					_animationProgress--;
				}
			}
			return false;
		}

		public static bool AnimToStep(int timeStepSqn)
		{
			if (AnimationActivated && !AnimationOngoing)
			{
				AnimationWholeRefresh(false);
				if (GotoTimeStep(timeStepSqn))
				{
					_animationProgress = timeStepSqn;
					return true;
				}
			}
			return false;
		}

		public static bool AnimSpeedup()
		{
			// Halving is allowed while the interval is at least 100, for example 1000, 500, 250,
			// 125, 62, then no further.
			if (AnimationActivated && AnimationOngoing && _timeStepInterval >= 100) //Minimum TimeInterval = 100ms
			{
				_timeStepInterval /= 2;
				// The timer is rearmed at once only while the new interval is still at least 1000,
				// for example 4000 to 2000. Smaller values take effect at the next OnTime rearm.
				if (_timer != null && _timeStepInterval >= 1000)//Change interval only when time interval bigger than overlay stopwatch resolution (1000ms)
					_timer.Change(_timeStepInterval, Timeout.Infinite);
				return true;
			}
			return false;
		}

		public static bool AnimSlowdown()
		{
			if (AnimationActivated && AnimationOngoing)
			{
				// The new value is used when OnTime next rearms the timer.
				_timeStepInterval *= 2;
				return true;
			}
			return false;
		}
	}
}
