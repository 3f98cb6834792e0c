/*
 * Provides a WinForms map control that coordinates background-drawn overlays with the map's
 * refresh cycle and with AsyncAnimationManager. RegisterAsyncOverlays collects the async-capable
 * overlays and hooks the drawing events. A ManualResetEvent is reset by AsyncDrawingBegin and set
 * by InvokeAsyncRefresh or AbortAsyncDrawingIfAny, which lets the manager wait for background
 * drawing to end. On each time step, UpdateTimeStep writes changed legend labels and puts the
 * changed features into each animation overlay's DiffAnimLayer. UpdateTimeStepMapRefresh then
 * redraws those overlays on the UI thread. A stopwatch started in OverlaysDrawing and stopped in
 * OverlaysDrawn yields ActualDrawingTime for the step title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;

namespace LANNOLOR.MapSuite.DesktopEdition
{
	public class AsyncDrawingMap : WinformsMap
	{
		/// <summary>
		/// Starts signaled, so waits return at once until a background drawing begins.
		/// </summary>
		private readonly EventWaitHandle _asyncDrawingWait = new ManualResetEvent(true);
		private readonly List<AsyncDrawingOverlay> AsyncOverlays = new List<AsyncDrawingOverlay>();

		private readonly List<AsyncDrawingOverlay> _animationAsyncOverlays = new List<AsyncDrawingOverlay>();
		private readonly Object AnimationOverlaysLock = new Object();
		/// <summary>
		/// Extra overlays that are redrawn with the animation overlays only when refreshOverlays is
		/// true, as on activation.
		/// </summary>
		public readonly List<Overlay> RefreshWhenAnimationActivate = new List<Overlay>();

		private float _actualDrawingTime;
		private Stopwatch sw;
		private volatile bool _asyncDrawingOngoing;

		/// <summary>
		/// While above zero, AsyncDrawingBegin leaves the wait handle untouched.
		/// AbortAsyncDrawingIfAny sets it back to zero.
		/// </summary>
		internal volatile int AsyncDrawingSemaphore;
		/// <summary>
		/// True only inside InvokeAsyncRefresh's UI-thread callback. It marks the resulting Refresh
		/// as the completion of background drawing.
		/// </summary>
		internal volatile bool AsyncRefresh;

		private volatile bool _animationWholeRefresh;

		public ValueStyle AnimationLegendStyle { get; set; }
		public Func<int, Dictionary<LayerOverlay, Dictionary<string, string>>> GetTimeStepInfo;
		public Action<int, float> UpdateAnimationTimeStepTitle;

		public float ActualDrawingTime
		{
			get { return _actualDrawingTime; }
		}

		public void RegisterAsyncOverlays(bool register = true)
		{
			// Handlers are removed first so repeated calls never attach them twice. An active
			// animation is switched off because its overlay list is being rebuilt.
			OverlaysDrawing -= OnOverlaysDrawing;
			OverlaysDrawn -= OnOverlaysDrawn;
			if (AsyncAnimationManager.AsyncAnimationActivated)
				AsyncAnimationManager.ActivateAsyncAnimation(false);
			AsyncOverlays.Clear();
			if (register)
			{
				OverlaysDrawing += OnOverlaysDrawing;
				OverlaysDrawn += OnOverlaysDrawn;
				foreach (Overlay overlay in Overlays)
				{
					var asyncOverlay = overlay as AsyncDrawingOverlay;
					// Only overlays with AsyncDrawing set are kept, and each is given a
					// back-reference to this map.
					if (asyncOverlay != null && asyncOverlay.AsyncDrawing)
					{
						asyncOverlay.MapCtrl = this;
						AsyncOverlays.Add(asyncOverlay);
					}
				}
			}
		}

		internal void WaitAsyncDrawingEnd(int millisecondsTimeout = -1)
		{
			// A timeout of -1 waits without limit.
			_asyncDrawingWait.WaitOne(millisecondsTimeout);
		}

		public bool AsyncDrawingOngoing
		{
			get { return _asyncDrawingOngoing; }
		}

		private void OnOverlaysDrawn(object sender, OverlaysDrawnWinformsMapEventArgs e)
		{
			// With no async overlays, every drawn event ends the timing. Otherwise only the pass
			// raised by an async refresh ends it, so the time spans the whole draw including
			// background work.
			if (AsyncOverlays.Count == 0)
			{
				sw.Stop();
				_actualDrawingTime = sw.ElapsedMilliseconds;
				return;
			}
			//Called subsequent to A sync drawing of overlays is complete, not relating to sync overlay
			if (AsyncRefresh)
			{
				sw.Stop();
				_actualDrawingTime = sw.ElapsedMilliseconds;
			}
		}

		private void OnOverlaysDrawing(object sender, OverlaysDrawingWinformsMapEventArgs args)
		{
			// A draw that touches no async overlay just starts a new timing.
			if (AsyncOverlays.Count == 0 || !args.Overlays.Any(item => item is AsyncDrawingOverlay))
			{
				sw = Stopwatch.StartNew();
				return;
			}

			//If is not an async refresh we must clear a possible pending async overlay drawing
			if (!AsyncRefresh)
			{
				// A user-driven refresh cancels pending background drawing, so only the drawing
				// for the new request completes.
				AbortAsyncDrawingIfAny();
				if (sw != null)
					sw.Stop();
				sw = Stopwatch.StartNew();
			}
		}

		internal void AbortAsyncDrawingIfAny()
		{
			foreach (AsyncDrawingOverlay asyncOverlay in AsyncOverlays)
				asyncOverlay.AbortAsyncDrawingIfAny();

			//Restart AsyncDrawing overlay requests
			AsyncDrawingSemaphore = 0;
			// Setting the handle releases any thread blocked in WaitAsyncDrawingEnd.
			_asyncDrawingWait.Set();
		}

		public void InvokeAsyncRefresh()
		{
			try
			{
				// BeginInvoke only queues the refresh, so the wait handle below is set before that
				// refresh runs.
				BeginInvoke((Action) (() =>
				{
					AsyncRefresh = true;
					// During diff playback only the animation overlays are redrawn; otherwise
					// every visible async overlay is redrawn.
					var overlays =
						(AnimationWholeRefresh || !AsyncAnimationManager.AnimationOngoing)
							? AsyncOverlays.Where(overlay => overlay.IsVisible).ToList()
							: _animationAsyncOverlays;
					Refresh(overlays);
					AsyncRefresh = false;
				}));
			}
			catch (Exception)
			{
			} //Thread may entered exit phase, if so no exception will be triggered by BeginInvoke

			// After one whole refresh during playback, the flag is cleared so that later steps go
			// back to diff drawing.
			if (AnimationWholeRefresh && AsyncAnimationManager.AnimationOngoing)
				AnimationWholeRefresh = false;
			_asyncDrawingOngoing = false;
			_asyncDrawingWait.Set();
		}

		internal void AsyncDrawingBegin()
		{
			// Skipped while the counter is positive, or when the call comes from within the async
			// refresh itself.
			if (AsyncDrawingSemaphore > 0 || AsyncRefresh)
				return;

			_asyncDrawingOngoing = true;
			_asyncDrawingWait.Reset();
		}

		public bool AnimationWholeRefresh
		{
			get { return _animationWholeRefresh; }
			set
			{
				// The setter copies the value to every animation overlay under the overlay lock.
				_animationWholeRefresh = value;
				Monitor.Enter(AnimationOverlaysLock);
				try
				{
					foreach (var overlay in _animationAsyncOverlays)
						overlay.AnimationWholeRefresh = _animationWholeRefresh;
				}
				catch (Exception)
				{
				}
				finally { Monitor.Exit(AnimationOverlaysLock);}
			}
		}


		internal void RegisterAsyncAnimationOverlays(bool register)
		{
			Monitor.Enter(AnimationOverlaysLock);
			_animationAsyncOverlays.Clear();
			// Only overlays already in AsyncOverlays qualify, so RegisterAsyncOverlays must run
			// first.
			if (register)
				foreach (var overlay in AsyncOverlays)
					if (overlay.AsyncDrawing && overlay.EnableAnimation)
						_animationAsyncOverlays.Add(overlay);
			Monitor.Exit(AnimationOverlaysLock);
		}

		internal void ActivateDiffAnimationDrawing(bool enable)
		{
			Monitor.Enter(AnimationOverlaysLock);
			foreach (AsyncDrawingOverlay overlay in _animationAsyncOverlays)
				overlay.ActivateDiffAnimationDrawing = enable;

			// The handler is removed before the optional add, so it is attached at most once.
			CurrentExtentChanged -= OnCurrentExtentChanged;

			if (enable)
				CurrentExtentChanged += OnCurrentExtentChanged;

			Monitor.Exit(AnimationOverlaysLock);
		}

		private void OnCurrentExtentChanged(object sender, CurrentExtentChangedWinformsMapEventArgs e)
		{
			// A pan or zoom while animation is active forces a whole refresh, because the diff
			// layer holds only the features whose label changed.
			if (AsyncAnimationManager.AnimationActivated)
				AnimationWholeRefresh = true;
		}

		internal void EnableLegendStyle(bool enable)
		{
			Monitor.Enter(AnimationOverlaysLock);
			if (enable == false)
			{
				foreach (AsyncDrawingOverlay overlay in _animationAsyncOverlays)
					overlay.EnableLegendStyle(false);
			}
			else
			{
				for (int i = 0; i < _animationAsyncOverlays.Count; i++)
					_animationAsyncOverlays[i].EnableLegendStyle(true);
			}
			Monitor.Exit(AnimationOverlaysLock);
		}

		/// <summary>
		/// Returns false without GetTimeStepInfo, so the manager skips refreshing this map.
		/// </summary>
		internal bool UpdateTimeStep(int stepSqn)
		{
			if (GetTimeStepInfo != null)
			{
				// The result is keyed by overlay and maps each feature Id to its legend label for
				// this step. Overlays that are missing from it keep their diff layer unchanged.
				Dictionary<LayerOverlay, Dictionary<string, string>> timeStepLegend = GetTimeStepInfo(stepSqn);
				Monitor.Enter(AnimationOverlaysLock);
				AsyncDrawingOverlay[] overlays = _animationAsyncOverlays.ToArray();
				Monitor.Exit(AnimationOverlaysLock);
				foreach (AsyncDrawingOverlay overlay in overlays)
				{
					if (timeStepLegend.ContainsKey(overlay))
					{
						Dictionary<string, string> idLegendMap = timeStepLegend[overlay];
						// The per-overlay lock keeps background drawing from reading features
						// while they are rewritten.
						Monitor.Enter(overlay.AsyncDrawingLock);
						try
						{
							// The diff layer holds only this step's changes. For example, a label
							// that goes from "A" to "A" is skipped, while "A" to "B" is written
							// and added.
							overlay.DiffAnimLayer.InternalFeatures.Clear();

							if (overlay.AnimationLayer != null)
							{
								// Set Legend for the  animation features as the legend for the time step
								foreach (Feature feature in overlay.AnimationLayer.InternalFeatures)
								{
									if (idLegendMap.ContainsKey(feature.Id))
									{
										string newLabel = idLegendMap[feature.Id];
										string oldLabel = feature.ColumnValues[AsyncAnimationManager.AnimationLegendColumnName];
										if (!String.Equals(oldLabel, newLabel, StringComparison.Ordinal))
										{
											// Create and add to diff features
											feature.ColumnValues[AsyncAnimationManager.AnimationLegendColumnName] = newLabel;
											overlay.DiffAnimLayer.InternalFeatures.Add(feature.Id, feature);
										}
									}
								}
							}
							else
							{
								// Without an AnimationLayer, every InMemoryFeatureLayer in the
								// overlay except the diff layer is scanned.
								foreach (Layer itemLayer in overlay.Layers)
								{
									if (!ReferenceEquals(itemLayer, overlay.DiffAnimLayer))
									{
										InMemoryFeatureLayer layer = itemLayer as InMemoryFeatureLayer;

										if (layer != null)
										{
											// Set Legend for the features as the legend for the time step
											foreach (Feature feature in layer.InternalFeatures)
											{

												if (idLegendMap.ContainsKey(feature.Id))
												{
													string newLabel = idLegendMap[feature.Id];
													string oldLabel = feature.ColumnValues[AsyncAnimationManager.AnimationLegendColumnName];
													if (!String.Equals(oldLabel, newLabel, StringComparison.Ordinal))
													{
														// Create and add to diff features
														feature.ColumnValues[AsyncAnimationManager.AnimationLegendColumnName] = newLabel;
														overlay.DiffAnimLayer.InternalFeatures.Add(feature.Id, feature);
													}
												}
											}
										}
									}
								}
							}
						}
						catch (Exception)
						{
						}
						finally {Monitor.Exit(overlay.AsyncDrawingLock);}
					}
				}
				return true;
			}
			return false;
		}

		internal void UpdateTimeStepMapRefresh(int stepSqn, bool refreshOverlays = false)
		{
			// From a non-UI thread, the blocking Invoke makes the manager wait for the redraw.
			// This path redraws only the animation overlays and ignores refreshOverlays.
			if (InvokeRequired)
			{
				try
				{
					Invoke((Action) (() =>
					{
						if (UpdateAnimationTimeStepTitle != null)
							UpdateAnimationTimeStepTitle(stepSqn, ActualDrawingTime);
						Refresh(_animationAsyncOverlays);
					}));
				}
				catch (Exception)
				{
				} //Thread may entered exit phase, if so no exception will be triggered by BeginInvoke	
			}
			else
			{
				if (UpdateAnimationTimeStepTitle != null)
					UpdateAnimationTimeStepTitle(stepSqn, ActualDrawingTime);

				List<Overlay> refreshTargets = null;
				if (refreshOverlays)
				{
					// The activation step also redraws RefreshWhenAnimationActivate, placed ahead
					// of the animation overlays.
					refreshTargets = RefreshWhenAnimationActivate.ToList();
					refreshTargets.AddRange(_animationAsyncOverlays);
				}
				else
				{
					refreshTargets = _animationAsyncOverlays.OfType<Overlay>().ToList();
				}

				Refresh(refreshTargets);
			}
		}
	}
}
