/*
 * Draws a horizontal or vertical rule whose thickness is StrokeThickness and whose length follows
 * the space layout gives it. Each class draws a line exactly one unit long into its single
 * DrawingVisual child. ArrangeOverride then stretches that line to the final length by setting the
 * scale on a ScaleTransform that the element keeps for its whole life and reattaches to every
 * rebuilt visual. Changing Stroke or StrokeThickness rebuilds the visual, while measure and
 * arrange only report sizes and update the scale, so a resize never redraws the line.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace CallFlowFramework.Controls
{
	/// <remarks>
	/// See section 8.8.6 of WPF unleashed for more details.
	/// </remarks>

	public class HorizontalSeparator : FrameworkElement
	{
		/// <summary>
		/// Setting Stroke to null removes the child entirely, so nothing is drawn until a brush is
		/// set again.
		/// </summary>
		public static readonly DependencyProperty StrokeProperty =
			DependencyProperty.Register(
				"Stroke",
				typeof(Brush),
				typeof(HorizontalSeparator),
				new FrameworkPropertyMetadata(
					null,
					FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender, HandleStrokePropertyChanged));

		private static void HandleStrokePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			HorizontalSeparator me = d as HorizontalSeparator;
			if (me != null)
				me.InvalidateDrawingVisual();
		}

		public Brush Stroke
		{
			get
			{
				return (Brush)GetValue(StrokeProperty);
			}
			set
			{
				SetValue(StrokeProperty, value);
			}
		}

		/// <summary>
		/// The default of 0.0 makes the element measure to zero height, so a visible separator
		/// needs a positive thickness.
		/// </summary>
		public static readonly DependencyProperty StrokeThicknessProperty =
			DependencyProperty.Register(
				"StrokeThickness",
				typeof(double),
				typeof(HorizontalSeparator),
				new FrameworkPropertyMetadata(
					0.0,
					FrameworkPropertyMetadataOptions.AffectsMeasure, HandleStrokeThicknessPropertyChanged));

		private static void HandleStrokeThicknessPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			HorizontalSeparator me = d as HorizontalSeparator;
			if (me != null)
				me.InvalidateDrawingVisual();
		}

		public double StrokeThickness
		{
			get
			{
				return (double)GetValue(StrokeThicknessProperty);
			}
			set
			{
				SetValue(StrokeThicknessProperty, value);
			}
		}

		private DrawingVisual drawingVisual = null;
		/// <summary>
		/// Every visual this element builds shares this transform, so the ScaleX written in
		/// ArrangeOverride survives a rebuild triggered by a property change.
		/// </summary>
		private ScaleTransform scaleTransform = new ScaleTransform(1.0, 1.0);

		public HorizontalSeparator()
		{
			// A scale center of 0 on X keeps the start of the line at the left edge while it grows
			// to the right.
			scaleTransform.CenterX = 0;
			scaleTransform.CenterY = 0.5;
		}

		/// <summary>
		/// Rebuilds the only child from scratch: the old visual is removed and loses the shared
		/// transform, then a new one is drawn unless Stroke is null, which leaves
		/// VisualChildrenCount at 0.
		/// </summary>
		private void InvalidateDrawingVisual()
		{
			if (drawingVisual != null)
			{
				this.RemoveVisualChild(drawingVisual);
				drawingVisual.Transform = null;
			}

			drawingVisual = null;

			if (Stroke == null)
				return;

			drawingVisual = new DrawingVisual();

			Pen pen = new Pen(Stroke, StrokeThickness);
			using (DrawingContext dc = drawingVisual.RenderOpen())
			{
				// The line runs from x 0 to 1 at half the thickness, so the centred pen covers y 0
				// to StrokeThickness: with thickness 4 the line sits at y 2 and paints y 0 to 4,
				// matching the height MeasureOverride reports. The pen width lies across Y, so
				// ScaleX lengthens the line without thickening it.
				dc.DrawLine(pen, new Point(0, 0.5 * StrokeThickness), new Point(1.0, 0.5 * StrokeThickness));
			}

			drawingVisual.Transform = scaleTransform;

			// Add Geometry to visual tree
			this.AddVisualChild(drawingVisual);
		}

		/// <summary>
		/// Return the child at the specified index.
		/// </summary>
		/// <param name="index">Index of the child.</param>
		/// <returns>The child.</returns>
		protected override Visual GetVisualChild(int index)
		{
            // Index 0 is the only child, and only while a visual exists; VisualChildrenCount
            // reports the matching 0 or 1.
            if (drawingVisual == null)
                throw new IndexOutOfRangeException(string.Format("Cannot find visual child for index '{0}'. There is no children in the current DrawingElement.", index));

            if (index > 0)
                throw new IndexOutOfRangeException(string.Format("Cannot find visual child for index '{0}'. DrawingElement has a single child.", index));

			return drawingVisual;
		}

		/// <summary>
		/// Return the number of child elements.
		/// </summary>
		protected override int VisualChildrenCount
		{
			get
			{
				if (drawingVisual == null)
					return 0;
				else
					return 1;
			}
		}

		/// <summary>
		/// Measure child elements
		/// </summary>
		/// <param name="availableSize">Available size.</param>
		/// <returns>Bounds on the control.</returns>
		protected override Size MeasureOverride(Size availableSize)
		{
			// An unconstrained width measures as nothing because the rule has no natural length;
			// otherwise it takes all the offered width, with its thickness as height.
			if (Double.IsInfinity(availableSize.Width))
				return new Size(0, 0);
			else
				return new Size(availableSize.Width, StrokeThickness);
		}

		/// <summary>
		/// Arrange the child elements.
		/// </summary>
		/// <param name="finalSize">Final size.</param>
		/// <returns>Size of the resizing we could do.</returns>
		protected override Size ArrangeOverride(Size finalSize)
		{
			if (Double.IsInfinity(finalSize.Width))
				return new Size(0, 0);
			else
			{
				// The one-unit line becomes the final width: for a width of 150, ScaleX is 150 and
				// the line spans x 0 to 150.
				scaleTransform.ScaleX = finalSize.Width;
				return new Size(finalSize.Width, StrokeThickness);
			}
		}
	}

	/// <summary>
	/// Mirrors HorizontalSeparator with the axes swapped: the unit line runs down Y at half the
	/// thickness, and ArrangeOverride writes ScaleY instead of ScaleX.
	/// </summary>
	public class VerticalSeparator : FrameworkElement
	{
		public static readonly DependencyProperty StrokeProperty =
			DependencyProperty.Register(
				"Stroke",
				typeof(Brush),
				typeof(VerticalSeparator),
				new FrameworkPropertyMetadata(
					null,
					FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender, HandleStrokePropertyChanged));

		private static void HandleStrokePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			VerticalSeparator me = d as VerticalSeparator;
			if (me != null)
				me.InvalidateDrawingVisual();
		}

		public Brush Stroke
		{
			get
			{
				return (Brush)GetValue(StrokeProperty);
			}
			set
			{
				SetValue(StrokeProperty, value);
			}
		}

		public static readonly DependencyProperty StrokeThicknessProperty =
			DependencyProperty.Register(
				"StrokeThickness",
				typeof(double),
				typeof(VerticalSeparator),
				new FrameworkPropertyMetadata(
					0.0,
					FrameworkPropertyMetadataOptions.AffectsMeasure, HandleStrokeThicknessPropertyChanged));

		private static void HandleStrokeThicknessPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			VerticalSeparator me = d as VerticalSeparator;
			if (me != null)
				me.InvalidateDrawingVisual();
		}

		public double StrokeThickness
		{
			get
			{
				return (double)GetValue(StrokeThicknessProperty);
			}
			set
			{
				SetValue(StrokeThicknessProperty, value);
			}
		}

		private DrawingVisual drawingVisual = null;
		private ScaleTransform scaleTransform = new ScaleTransform(1.0, 1.0);

		public VerticalSeparator()
		{
			scaleTransform.CenterX = 0.5;
			scaleTransform.CenterY = 0;
		}

		private void InvalidateDrawingVisual()
		{
			if (drawingVisual != null)
			{
				this.RemoveVisualChild(drawingVisual);
				drawingVisual.Transform = null;
			}

			drawingVisual = null;

			if (Stroke == null)
				return;

			drawingVisual = new DrawingVisual();

			Pen pen = new Pen(Stroke, StrokeThickness);
			using (DrawingContext dc = drawingVisual.RenderOpen())
			{
				// Placing the line at x StrokeThickness/2 makes the stroke fill x 0 to
				// StrokeThickness, the width MeasureOverride reports.
				dc.DrawLine(pen, new Point(0.5 * StrokeThickness, 0), new Point(0.5 * StrokeThickness, 1.0));
			}

			drawingVisual.Transform = scaleTransform;

			// Add Geometry to visual tree
			this.AddVisualChild(drawingVisual);
		}

		/// <summary>
		/// Return the child at the specified index.
		/// </summary>
		/// <param name="index">Index of the child.</param>
		/// <returns>The child.</returns>
		protected override Visual GetVisualChild(int index)
		{
            if (drawingVisual == null)
                throw new IndexOutOfRangeException(string.Format("Cannot find visual child for index '{0}'. There is no children in the current DrawingElement.", index));

            if (index > 0)
                throw new IndexOutOfRangeException(string.Format("Cannot find visual child for index '{0}'. DrawingElement has a single child.", index));

			return drawingVisual;
		}

		/// <summary>
		/// Return the number of child elements.
		/// </summary>
		protected override int VisualChildrenCount
		{
			get
			{
				if (drawingVisual == null)
					return 0;
				else
					return 1;
			}
		}

		/// <summary>
		/// Measure child elements
		/// </summary>
		/// <param name="availableSize">Available size.</param>
		/// <returns>Bounds on the control.</returns>
		protected override Size MeasureOverride(Size availableSize)
		{
			// An infinite height collapses the separator to zero size, since it has no natural
			// length.
			if (Double.IsInfinity(availableSize.Height))
				return new Size(0, 0);
			else
				return new Size(StrokeThickness, availableSize.Height);
		}

		/// <summary>
		/// Arrange the child elements.
		/// </summary>
		/// <param name="finalSize">Final size.</param>
		/// <returns>Size of the resizing we could do.</returns>
		protected override Size ArrangeOverride(Size finalSize)
		{
			if (Double.IsInfinity(finalSize.Height))
				return new Size(0, 0);
			else
			{
				// For a final height of 80, ScaleY becomes 80 and the line spans y 0 to 80.
				scaleTransform.ScaleY = finalSize.Height;
				return new Size(StrokeThickness, finalSize.Height);
			}
		}
	}
}
