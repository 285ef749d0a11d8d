using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CallFlowFramework.Controls
{
	/// <summary>
	/// Draw a geometry. The size is automatically adjusted
	/// so that its content fills the available size.
	/// </summary>
	/// <remarks>
	/// See section 8.6 of WPF unleashed for more details.
	/// </remarks>
	/// <example>
	/// <Controls:GeometryElement
    ///         Padding="4" HorizontalAlignment ="Left" VerticalAlignment="Top"
    ///				Foreground="Red">
    ///		<Controls:GeometryElement.Geometry>
    ///			<EllipseGeometry Center="20, 20" RadiusX="10" RadiusY="10" />
    ///		</Controls:GeometryElement.Geometry>
    ///	</Controls:GeometryElement>
	/// </example>


	public class GeometryElement : FrameworkElement
    {
		/// <summary>
		/// Padding is registered as an attached property; a value set on this element is used,
		/// otherwise it is read from the Geometry object as set with SetPadding.
		/// </summary>
		public static readonly DependencyProperty PaddingProperty =
		   DependencyProperty.RegisterAttached(
			   "Padding",
			   typeof(Thickness),
			   typeof(GeometryElement),
			   new FrameworkPropertyMetadata(
				   new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure, HandlePaddingPropertyChanged));


		/// <summary>
		/// Foreground is shared with TextBlock and inherits, so a brush set on an ancestor reaches
		/// this element; a null brush draws nothing.
		/// </summary>
		public static readonly DependencyProperty ForegroundProperty =
           TextBlock.ForegroundProperty.AddOwner(
               typeof(GeometryElement),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender
                        | FrameworkPropertyMetadataOptions.Inherits
                        | FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender, HandleForegroundPropertyChanged));



        public static readonly DependencyProperty GeometryProperty =
			DependencyProperty.Register(
			   "Geometry",
			   typeof(Geometry),
			   typeof(GeometryElement),
				new FrameworkPropertyMetadata(
				  null, FrameworkPropertyMetadataOptions.AffectsMeasure, HandleGeometryPropertyChanged));


		private DrawingVisual drawingVisual = null;

		static GeometryElement()
        {
		}

		public GeometryElement()
		{
			scaleTransform.CenterX = 0;
			scaleTransform.CenterY = 0;
		}

		/// <summary>
		/// A single ScaleTransform instance is reused across rebuilds, so the scale set during
		/// arrange survives each new drawing visual.
		/// </summary>
		private ScaleTransform scaleTransform = new ScaleTransform(1.0, 1.0);


		private static void HandlePaddingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GeometryElement me = d as GeometryElement;
			if (me != null)
				me.InvalidateDrawingVisual();
		}

		public static void SetPadding(Geometry geometry, Thickness value)
		{
			geometry.SetValue(PaddingProperty, value);
		}

		public static Thickness GetPadding(Geometry geometry)
		{
			return (Thickness)geometry.GetValue(PaddingProperty);
		}

		private static void HandleForegroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GeometryElement self = d as GeometryElement;
			if (self != null)
				self.InvalidateDrawingVisual();
		}

		public Brush Foreground
		{
			get
			{
				return (Brush)GetValue(ForegroundProperty);
			}
			set
			{
				SetValue(ForegroundProperty, value);
			}
		}



		private static void HandleGeometryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GeometryElement me = d as GeometryElement;
			if (me != null)
				me.InvalidateDrawingVisual();
		}


		public Geometry Geometry
		{
			get
			{
				return (Geometry)GetValue(GeometryProperty);
			}
			set
			{
				SetValue(GeometryProperty, value);
			}
		}

		/// <summary>
		/// Rebuilds the one visual child from scratch; with no Geometry or no Foreground the
		/// element is left with no children and measures as zero.
		/// </summary>
		private void InvalidateDrawingVisual()
		{
			if (drawingVisual != null)
			{
				this.RemoveVisualChild(drawingVisual);
				drawingVisual.Transform = null;
			}

			drawingVisual = null;

			if (Geometry == null)
				return;

			if (Foreground == null)
				return;

			drawingVisual = new DrawingVisual();
			using (DrawingContext dc = drawingVisual.RenderOpen())
			{
				// Padding set on the element wins; otherwise it comes from the geometry.
				Thickness padding = DependencyPropertyHelper.GetValueSource(this, PaddingProperty).BaseValueSource != BaseValueSource.Default
					? (Thickness)GetValue(PaddingProperty)
					: GetPadding(Geometry);
				Rect bounds = Geometry.Bounds;
				// The transparent rectangle widens the content bounds to include the padding,
				// since empty space alone would not count. For bounds 20x20 and padding 4 on every
				// side, the content becomes 28x28.
				dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, bounds.Width + padding.Left + padding.Right, bounds.Height + padding.Top + padding.Bottom));

				// Translate geometry to expose padding
				dc.PushTransform(new TranslateTransform(padding.Left - bounds.Left, padding.Top - bounds.Top));
				try
				{
					dc.DrawGeometry(Foreground, null, Geometry);
				}
				finally
				{
					dc.Pop();
				}
			}

			// Apply scalar transform in order to set drawing visual boundaries
			// to wanted size.
			drawingVisual.Transform = scaleTransform;

			// Add Geoemtry to visual tree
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
			if (drawingVisual == null)
				return new Size(0, 0);
			else
			{
				Rect bounds = drawingVisual.ContentBounds;

				// With both dimensions unconstrained the drawing keeps its natural size and is not
				// scaled.
				if (Double.IsInfinity(availableSize.Width) && Double.IsInfinity(availableSize.Height))
					return bounds.Size;

				// Following will trigger a division by 0, so do a check right now
				if (bounds.IsEmpty)
					return new Size(0, 0);

				double scale;

				// Scaling is uniform, so the constrained axis decides. For bounds 28x28 and
				// available 56 by infinity, the scale is 2 and the result is 56x56.
				if (Double.IsInfinity(availableSize.Width) && !Double.IsInfinity(availableSize.Height))
					scale = availableSize.Height / bounds.Height;
				else
					if (!Double.IsInfinity(availableSize.Width) && Double.IsInfinity(availableSize.Height))
						scale = availableSize.Width / bounds.Width;
					else
						if (!Double.IsInfinity(availableSize.Width) && !Double.IsInfinity(availableSize.Height))
							scale = Math.Min(availableSize.Width / bounds.Width, availableSize.Height / bounds.Height);
						else
							throw new InvalidOperationException();

				return new Size(bounds.Width * scale, bounds.Height * scale);
			}
		}

		/// <summary>
		/// Arrange the child elements.
		/// </summary>
		/// <param name="finalSize">Final size.</param>
		/// <returns>Size of the resizing we could do.</returns>
		protected override Size ArrangeOverride(Size finalSize)
		{
			if (drawingVisual == null)
				return new Size(0, 0);
			else
			{
				Rect bounds = drawingVisual.ContentBounds;

				if (Double.IsInfinity(finalSize.Width) && Double.IsInfinity(finalSize.Height))
					return bounds.Size;

				// Following will trigger a division by 0, so do a check right now
				if (bounds.IsEmpty)
					return new Size(0, 0);

				double scale;

				if (Double.IsInfinity(finalSize.Width) && !Double.IsInfinity(finalSize.Height))
					scale = finalSize.Height / bounds.Height;
				else
					if (!Double.IsInfinity(finalSize.Width) && Double.IsInfinity(finalSize.Height))
						scale = finalSize.Width / bounds.Width;
					else
						if (!Double.IsInfinity(finalSize.Width) && !Double.IsInfinity(finalSize.Height))
							scale = Math.Min(finalSize.Width / bounds.Width, finalSize.Height / bounds.Height);
						else
							throw new InvalidOperationException();

				// Arrange is the only place the scale is applied; measure only reports the size it
				// would take.
				scaleTransform.ScaleX = scale;
				scaleTransform.ScaleY = scale;

				return new Size(bounds.Width * scale, bounds.Height * scale);
			}
		}
	}
}
