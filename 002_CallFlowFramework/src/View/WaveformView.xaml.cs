using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static CallFlowFramework.ViewModel.TalkFactoryViewModel;


namespace CallFlowFramework.View
{
	//*************************************************************************
	/// <summary>
	/// Waveform view doesn't really have a model, but it does need some special
	/// event handler wiring to make it all happen.
	/// </summary>
	public partial class WaveformView : UserControl
	{
		//*************************************************************
		/// <summary>
		/// Creates a new instance of this view.
		/// </summary>
		public WaveformView()
		{
			// InitializeComponent creates strokePath and fillPath, which every handler below uses,
			// so it must run before anything else here.
			this.InitializeComponent();
		}


		//*************************************************************
		/// <summary>
		/// This handles setting the DataContext attribute, which is
		/// odd for a view to need to do, but it saves us a few IValueConverters,
		/// since the geometry for the waveform is defined in the view.
		/// </summary>
		void HandleThisDataContextChanged(
			object sender,
			DependencyPropertyChangedEventArgs e)
		{
			// Detach from the previous view model first, or it keeps raising WaveformChanged into
			// this view and holds a reference to it.
			if(this.viewModel != null)
			{
				this.viewModel.WaveformChanged -= this.HandleViewModelWaveformChanged;
			}

			this.viewModel = e.NewValue as WaveformViewModel;

			if(this.viewModel != null)
			{
				this.viewModel.WaveformChanged += this.HandleViewModelWaveformChanged;

				// Pushes the current size at once, since the view model may be set after layout.
				// Before the first layout pass ActualWidth and ActualHeight are still zero, and
				// HandleThisSizeChanged pushes the size once layout has made it.
				if(this.ActualWidth > 0)
					this.viewModel.ResetViewSize(this.ActualWidth, this.ActualHeight);
			}
		}


		//*************************************************************
		/// <summary>
		/// Pushes the size layout has given the view, so cached samples are drawn and
		/// click-to-seek has a width to divide by.
		/// </summary>
		void HandleThisSizeChanged(
			object sender,
			SizeChangedEventArgs e)
		{
			if(this.viewModel != null && this.ActualWidth > 0)
				this.viewModel.ResetViewSize(this.ActualWidth, this.ActualHeight);
		}


		//*************************************************************************
		/// <summary>
		/// Handles updating the view's stroke and fill geometries when the 
		/// viewinfo they display on changes.  This isn't the nicest MVVM, but
		/// it's a lot faster to do it this way and the ViewModel doesn't reference
		/// the View at all.
		/// </summary>
		void HandleViewModelWaveformChanged(
			object sender,
			System.EventArgs e)
		{
			var strokeGeometry = this.strokePath.Data as StreamGeometry;
			var fillGeometry = this.fillPath.Data as StreamGeometry;

			// Opening a StreamGeometry discards its old content, so each change redraws from
			// scratch. Nothing is committed until the contexts are disposed.
			using(StreamGeometryContext strokeContext = strokeGeometry.Open())
			using(StreamGeometryContext fillContext = fillGeometry.Open())
			{
				Point point;
				var points = new List<Point>();

				// With no samples no figure is begun, and both geometries end up empty.
				if(this.viewModel.DrawableSamples.Count > 0)
				{
					point = this.viewModel.DrawableSamples[0].TopPoint;
					strokeContext.BeginFigure(point, false, false);
					fillContext.BeginFigure(point, true, true);
				}

				for(int index = 1;
					index < this.viewModel.DrawableSamples.Count;
					index++)
				{
					points.Add(this.viewModel.DrawableSamples[index].TopPoint);
				}

				if(points.Count > 0)
				{
					strokeContext.PolyLineTo(points, true, true);
					fillContext.PolyLineTo(points, true, true);
				}

				if(this.viewModel.DrawableSamples.Count > 0)
				{
					// The tops run left to right, then the bottoms run right to left. The stroke
					// starts a new figure here so no edge joins the two, while the fill connects
					// them. Three samples give T0 T1 T2 B2 B1 B0, closed back to T0.
					point = this.viewModel.DrawableSamples[this.viewModel.DrawableSamples.Count - 1].BottomPoint;
					strokeContext.BeginFigure(point, false, false);
					fillContext.LineTo(point, true, true);
				}

				points.Clear();

				// Starts at Count - 2 because the last bottom point is already placed.
				for(int index = this.viewModel.DrawableSamples.Count - 2;
					index >= 0;
					index--)
				{
					points.Add(this.viewModel.DrawableSamples[index].BottomPoint);
				}

				if(points.Count > 0)
				{
					strokeContext.PolyLineTo(points, true, true);
					fillContext.PolyLineTo(points, true, true);
				}
			}
		}


		void HandleThisMouseMove(
			object sender,
			System.Windows.Input.MouseEventArgs e)
		{
			if(this.viewModel != null)
				this.viewModel.HandleMouseMove(e.GetPosition(this));
		}

		void HandleThisMouseDown(
			object sender,
			System.Windows.Input.MouseButtonEventArgs e)
		{
			if(this.viewModel != null && e.LeftButton == MouseButtonState.Pressed)
				this.viewModel.HandleLeftMouseDown(e.GetPosition(this));
		}

		void HandleThisMouseLeave(
			object sender, 
			System.Windows.Input.MouseEventArgs e)
		{
			if(this.viewModel != null)
				this.viewModel.HandleMouseLeave();
		}


		WaveformViewModel viewModel = null;
	}

} // namespace CallFlowFramework.View
