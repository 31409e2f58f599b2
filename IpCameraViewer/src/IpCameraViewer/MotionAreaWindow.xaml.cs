/*
 * Lets the user draw, select, move and delete polygonal motion-detection areas over a camera
 * snapshot shown on a canvas in a MahApps Metro window. The constructor loads the snapshot and
 * keeps the caller's polygons together with the canvas size they were saved at. When the image is
 * loaded, those polygons are copied onto the canvas and scaled to the displayed image, and each
 * later change in image width rescales them again. Mouse and keyboard handlers share one mode
 * switch: while _singlePolyline is set, clicks add vertices to an outline in progress. Otherwise
 * clicks select the topmost polygon under the cursor, which drags, arrow keys and Delete then act
 * on. Callers read back copies of the points with GetPolygons, and the canvas size those points
 * belong to with GetCanvasSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MahApps.Metro.Controls;

namespace IpCameraViewer
{
    public partial class MotionAreaWindow : MetroWindow
    {
        /// <summary>
        /// Non-null exactly while an outline is being drawn; every handler checks it first to
        /// decide between drawing mode and selection mode.
        /// </summary>
        private Polyline _singlePolyline = null;
        private Polygon _selectedPolygon = null;
        /// <summary>
        /// Half-width of the square snap zone, in canvas pixels, used to decide whether a point
        /// counts as the outline's first vertex.
        /// </summary>
        public const float POINT_SENSITIVE_RADIUS = 20;

        /// <summary>
        /// Last mouse position seen during a drag; it is set on mouse down and advanced on each
        /// move, so each move applies only the increment since the previous one.
        /// </summary>
        private Point _startDragPoint;

        /// <summary>
        /// Kept until the image has loaded, because scaling these points needs the image's rendered
        /// size.
        /// </summary>
        private IList<Polygon> _motionAreasOnInit;
        /// <summary>
        /// Canvas size at which the incoming polygons' coordinates were recorded; a zero width or
        /// height switches GetOriginalSizeMultiplier to its fallback.
        /// </summary>
        private Size _motionCanvasSize;
        private bool _isReflect;

        /// <summary>
        /// Assigning any value, including null, first restores every polygon on the canvas to the
        /// unselected look (fade to 0.5 opacity, red stroke of width 2) and only then highlights
        /// the new selection, so at most one polygon looks selected.
        /// </summary>
        public Polygon SelectedPolygon
        {
            get
            {
                return _selectedPolygon;
            }

            set
            {
                _selectedPolygon = value;

                foreach (object child in _canvasDrawing.Children)
                {
                    if (child is Polygon)
                    {
                        ShowShapeFade((Polygon)child, 0.5);
                        ((Polygon)child).StrokeThickness = 2;
                        ((Polygon)child).Stroke = Brushes.Red;
                    }
                }

                if (_selectedPolygon != null)
                {
                    ShowShapeFade(_selectedPolygon, 1);

                    _selectedPolygon.StrokeThickness = 3;
                    _selectedPolygon.Stroke = new SolidColorBrush(Color.FromArgb(200, 217, 30, 24));
                }

                // Re-centres or hides the remove button for the new selection.
                UpdateRemoveButton();
            }
        }

        public float CameraRotateAngle { get; set; }

        public float RemoveButtonRotateAngle
        {
            get
            {
                // Counter-rotation of the camera angle, e.g. 90 gives -90.
                return CameraRotateAngle * (-1);
            }
        }

        public float CameraReflectValueX
        {
            get
            {
                // Mirror factor on X: -1 only when reflection is on and the angle is an even
                // multiple of 90, e.g. 0 or 180 (180/90 = 2, 2 % 2 = 0).
                return (_isReflect && (CameraRotateAngle / 90) % 2 == 0) ? -1 : 1;
            }
        }

        public float CameraReflectValueY
        {
            get
            {
                // Mirror factor on Y: -1 when reflection is on and angle/90 leaves a remainder,
                // e.g. 90 or 270; a non-multiple such as 45 gives 0.5 % 2 = 0.5 and also lands
                // here.
                return (_isReflect && (CameraRotateAngle / 90) % 2 > 0) ? -1 : 1;
            }
        }

        public MotionAreaWindow(string cameraName, string imagePath, float rotateAngle, bool isReflect,
            IList<Polygon> motionAreas, Size motionCanvasSize)
        {
            CameraRotateAngle = rotateAngle;
            _motionAreasOnInit = motionAreas;

            // Stores its own Size value so later use does not depend on the caller's variable.
            _motionCanvasSize = new Size(motionCanvasSize.Width, motionCanvasSize.Height);
            _isReflect = isReflect;

            InitializeComponent();

            Title = cameraName + ", motion detection area";

            // The snapshot is loaded at construction, but the polygons wait for Image_OnLoaded,
            // when the image has a rendered size.
            LoadImage(imagePath);
        }

        private void Image_OnLoaded(object sender, RoutedEventArgs e)
        {
            // AddPolygon copies the points, so the caller's Polygon objects are never placed on
            // this canvas.
            LoadPolygons(_motionAreasOnInit);

            // GetOriginalSizeMultiplier gives stored size divided by displayed size, so its
            // inverse shrinks or enlarges the points to fit the image; e.g. areas saved at 800x600
            // on an image now shown at 400x300 give 2, and the points are scaled by 0.5.
            float multiplier = (float)(1 / GetOriginalSizeMultiplier());
            UpdateAreas(multiplier);
        }

        private void canvasDrawing_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Recording the drag origin on every click lets a later drag of the selected polygon
            // start from exactly this point.
            Point startPoint = _startDragPoint = e.GetPosition(_canvasDrawing);
            Polygon result = null;

            if (_singlePolyline != null)
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // A left click within the snap zone of the first vertex closes the outline
                    // instead of adding a vertex.
                    if (_singlePolyline != null && ArePointsIntersect(startPoint, _singlePolyline.Points[0]))
                    {
                        FinishPolylineWithPoint(startPoint);
                    }
                    else
                    {
                        // The last point of the outline is the one MouseMove keeps moving with the
                        // cursor; appending a new point here leaves the old trailing point fixed
                        // at the click and makes the new one the trailing point.
                        _singlePolyline.Points.Add(startPoint);
                        _singlePolyline.FillRule = FillRule.Nonzero;
                        // From the second vertex on, the shape between the points is filled as a
                        // preview of the area.
                        _singlePolyline.Fill = new SolidColorBrush(Color.FromArgb(180, 247, 202, 24));
                    }
                }
                else
                {
                    // Any non-left button abandons the outline in progress.
                    ClearCurrentPolyline();
                }
            }
            else if ((result = CheckIfClickedOnPolygon(startPoint)) != null)
            {
                SelectedPolygon = result;
            }
            else
            {
                _singlePolyline = new Polyline();

                _singlePolyline.Stroke = new SolidColorBrush(Color.FromArgb(200, 50, 197, 210));
                _singlePolyline.StrokeThickness = 3;

                _singlePolyline.StrokeDashArray = new DoubleCollection { 6, 1 };

                // Two points are added: the fixed first vertex and a trailing point that MouseMove
                // overwrites as the cursor moves.
                _singlePolyline.Points.Add(e.GetPosition(_canvasDrawing));
                _singlePolyline.Points.Add(startPoint);

                // Z-index 1 keeps the outline below finished polygons, which AddPolygon places at
                // 3.
                Panel.SetZIndex(_singlePolyline, 1);

                _canvasDrawing.Children.Add(_singlePolyline);

                _startCircle.SetValue(Canvas.LeftProperty, startPoint.X - _startCircle.Width / 2);
                _startCircle.SetValue(Canvas.TopProperty, startPoint.Y - _startCircle.Height / 2);
                _startCircle.Visibility = Visibility.Visible;

                _outerCircle.SetValue(Canvas.LeftProperty, startPoint.X - _outerCircle.Width / 2);
                _outerCircle.SetValue(Canvas.TopProperty, startPoint.Y - _outerCircle.Height / 2);
                // The outer ring stays hidden until the cursor comes back within snap range of the
                // start.
                _outerCircle.Visibility = Visibility.Hidden;

                // Starting a new outline clears any selection, which also hides the remove button.
                SelectedPolygon = null;
            }
        }

        private void canvasDrawing_MouseMove(object sender, MouseEventArgs e)
        {
            Point currentPoint = e.GetPosition(_canvasDrawing);
            
            if (_singlePolyline != null)
            {
                // Keeps the trailing point under the cursor.
                _singlePolyline.Points[_singlePolyline.Points.Count - 1] = currentPoint;

                // When the cursor is within snap range of the first vertex, the start markers turn
                // red and the outer ring appears, showing that a click will close the outline.
                if (_singlePolyline.Points.Count > 1 && ArePointsIntersect(_singlePolyline.Points[0], currentPoint))
                {
                    _startCircle.Stroke = new SolidColorBrush(Color.FromRgb(239, 72, 54));
                    _outerCircle.Stroke = new SolidColorBrush(Color.FromRgb(239, 72, 54));
                    _startCircle.StrokeDashArray = new DoubleCollection { 2, 1 };
                    _outerCircle.Visibility = Visibility.Visible;
                }
                else
                {
                    _startCircle.Stroke = new SolidColorBrush(Color.FromArgb(200, 50, 197, 210));
                    _startCircle.StrokeDashArray = new DoubleCollection { 6, 1 };
                    _outerCircle.Visibility = Visibility.Hidden;
                }
            }
            else if (SelectedPolygon != null && e.MouseDevice.LeftButton == MouseButtonState.Pressed)
            {
                double xStep = currentPoint.X - _startDragPoint.X;
                double yStep = currentPoint.Y - _startDragPoint.Y;

                // Remember, where mouse is standing now
                _startDragPoint = currentPoint;

                // Moves by the increment since the previous event only; applying the total
                // distance from the press point would make the polygon run ahead of the cursor.
                MovePolygon(SelectedPolygon, xStep, yStep);
            }
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are handled by mode: drawing first, then selection, and with neither, Return
            // closes the window.
            if (_singlePolyline != null)
            {
                if (e.Key == Key.Escape || e.Key == Key.Delete || e.Key == Key.Back)
                {
                    ClearCurrentPolyline();
                }
                else if (e.Key == Key.Return)
                {
                    // The outline always has the first vertex and the trailing point, so more than
                    // two points means at least one further vertex was placed; closing with fewer
                    // would give no usable area.
                    if (_singlePolyline.Points.Count > 2)
                    {
                        // Closes the outline by repeating the first vertex as its last point.
                        FinishPolylineWithPoint(_singlePolyline.Points[0]);
                    }
                    else
                    {
                        ClearCurrentPolyline();
                    }
                }
            }
            else if (SelectedPolygon != null)
            {
                if (e.Key == Key.Escape)
                {
                    SelectedPolygon = null;
                }
                else if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    if (SelectedPolygon != null)
                    {
                        RemoveCurrentPolygon();
                    }
                }
                else if (e.Key == Key.Return)
                {
                    Close();
                }
                else
                {
                    // Keys other than the arrows reach MoveCurrentPolygon too and move by zero.
                    MoveCurrentPolygon(e.Key);
                }
            }
            else if (e.Key == Key.Return)
            {
                Close();
            }
        }

        private void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveCurrentPolygon();
        }

        private void Image_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ratio of new to old width; e.g. 400 to 600 gives 1.5, and every polygon point is
            // multiplied by it.
            double multiplier = e.NewSize.Width / e.PreviousSize.Width;

            // On the first layout the previous width is 0, so the ratio is infinite and no scaling
            // is applied.
            if (Double.IsInfinity(multiplier))
                multiplier = 1;

            UpdateAreas(multiplier);
        }

        /// <summary>
        /// Scales every polygon on the canvas by the same factor and then moves the remove button
        /// to the selected polygon's new centroid.
        /// </summary>
        private void UpdateAreas(double multiplier)
        {
            foreach (object child in _canvasDrawing.Children)
            {
                if (child is Polygon)
                {
                    ResizePolygon((Polygon)child, multiplier);
                }
            }

            UpdateRemoveButton();
        }

        /// <summary>
        /// Returns new Polygon objects that hold copies of the point values only, without styling,
        /// in the canvas's current pixel space; that space is the size GetCanvasSize reports. Later
        /// edits on the canvas do not change the returned list.
        /// </summary>
        public IList<Polygon> GetPolygons()
        {
            IList<Polygon> polygons = new List<Polygon>();

            foreach (object child in _canvasDrawing.Children)
            {
                if (!(child is Polygon))
                {
                    continue;
                }

                var original = (Polygon) child;
                var copied = new Polygon();

                foreach (var point in original.Points)
                {
                    copied.Points.Add(new Point(point.X, point.Y));
                }

                polygons.Add(copied);
            }

            return polygons;
        }

        public Size GetCanvasSize()
        {
            return new Size(_canvasDrawing.ActualWidth, _canvasDrawing.ActualHeight);
        }

        private void LoadImage(string imagePath)
        {
            // A missing file leaves the image empty instead of throwing, and
            // GetOriginalSizeMultiplier then falls back to a factor of 1.
            var image = new FileInfo(imagePath);
            if (image.Exists)
            {
                BitmapImage source = new BitmapImage();
                source.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                source.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache makes a newer file at the same path load from disk instead of
                // from WPF's image cache.
                source.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                source.UriSource = new Uri(image.FullName);
                source.EndInit();
                _image.Source = source;
            }
            else
            {
                _image.Source = null;
            }
        }

        private void LoadPolygons(IList<Polygon> motionAreasList)
        {
            // With no stored areas, the canvas starts empty.
            if (motionAreasList == null)
            {
                return;
            }

            foreach (Polygon polygon in motionAreasList)
            {
                AddPolygon(polygon.Points);
            }
        }

        /// <summary>
        /// Compares the points inside a square, not a circle: (0,0) and (15,18) match, although
        /// they are about 23.4 pixels apart.
        /// </summary>
        private bool ArePointsIntersect(Point firstPoint, Point secondPoint)
        {
            return Math.Abs(firstPoint.X - secondPoint.X) <= POINT_SENSITIVE_RADIUS
                && Math.Abs(firstPoint.Y - secondPoint.Y) <= POINT_SENSITIVE_RADIUS;
        }

        /// <summary>
        /// Animates opacity from its current value to the target over 100 ms; the animation's
        /// default hold-at-end behaviour keeps the final value after it finishes.
        /// </summary>
        private void ShowShapeFade(Shape shape, double toOpacity)
        {
            Duration duration = new Duration(new TimeSpan(0, 0, 0, 0, 100));
            DoubleAnimation doubleAnimation = new DoubleAnimation();

            doubleAnimation.From = shape.Opacity;
            doubleAnimation.To = toOpacity;

            doubleAnimation.Duration = duration;

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(doubleAnimation);

            Storyboard.SetTarget(doubleAnimation, shape);
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(Shape.OpacityProperty));

            // Passing true makes the storyboard controllable, and beginning a new one on the same
            // shape replaces the previous fade.
            storyboard.Begin(shape, true);
        }

        private void ClearCurrentPolyline()
        {
            _canvasDrawing.Children.Remove(_singlePolyline);

            // Clearing the field returns every handler to selection mode.
            _singlePolyline = null;

            _startCircle.Visibility = Visibility.Hidden;
            _outerCircle.Visibility = Visibility.Hidden;
        }

        private void FinishPolylineWithPoint(Point point)
        {
            _singlePolyline.Points.Add(point);

            // The finished outline, including its trailing and closing points, becomes a new
            // polygon on the canvas.
            Polygon result = AddPolygon(_singlePolyline.Points);

            // Selecting the new polygon while the polyline is still set keeps the remove button
            // hidden until drawing ends, when it is shown for the new polygon.
            SelectedPolygon = result;

            _canvasDrawing.Children.Remove(_singlePolyline);

            // The remove button can only appear after this field is cleared, which is why
            // UpdateRemoveButton is called again here.
            _singlePolyline = null;
            UpdateRemoveButton();

            _startCircle.Visibility = Visibility.Hidden;
            _outerCircle.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Copies each point value into a fresh Polygon styled as unselected and adds it to the
        /// canvas above the drawing outline.
        /// </summary>
        private Polygon AddPolygon(PointCollection points)
        {
            Polygon polygon = new Polygon();

            foreach (Point point in points)
            {
                polygon.Points.Add(point);
            }

            polygon.FillRule = FillRule.Nonzero;
            polygon.Fill = new SolidColorBrush(Color.FromArgb(180, 231, 80, 90));
            polygon.StrokeThickness = 2;
            polygon.Stroke = Brushes.Red;

            polygon.Opacity = 0.5;

            _canvasDrawing.Children.Add(polygon);

            // Z-index 3 keeps areas above the outline in progress at 1.
            Panel.SetZIndex(polygon, 3);

            polygon.Cursor = Cursors.SizeAll;

            return polygon;
        }

        /// <summary>
        /// Walks the children from last to first, so where areas overlap, the one added most
        /// recently wins.
        /// </summary>
        private Polygon CheckIfClickedOnPolygon(Point point)
        {
            for (int i = _canvasDrawing.Children.Count - 1; i >= 0; --i)
            {
                UIElement child = _canvasDrawing.Children[i];

                if (child is Polygon && IsInPolygon(((Polygon)child).Points, point))
                {
                    return (Polygon)child;
                }
            }

            return null;
        }

        /// <summary>
        /// Even-odd ray test: a toggle for each edge that the horizontal line through the point
        /// crosses to the left of it. For the square (0,0),(10,0),(10,10),(0,10) and point (5,5),
        /// only the edge at x = 0 counts, so the result is true. An empty collection gives false.
        /// </summary>
        public static bool IsInPolygon(PointCollection polygon, Point testPoint)
        {
            bool result = false;
            int j = polygon.Count - 1;

            for (int i = 0; i < polygon.Count; i++)
            {
                // One side is strict and the other inclusive, so a vertex lying on the ray is
                // counted once. A horizontal edge never passes this test, which also keeps the
                // division below from dividing by zero.
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y ||
                    polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    // X where edge i–j meets the ray at testPoint.Y, by linear interpolation along
                    // the edge.
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) /
                        (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }

            return result;
        }

        /// <summary>
        /// Each arrow key moves the selection by 10 canvas pixels along one axis.
        /// </summary>
        private void MoveCurrentPolygon(Key key)
        {
            if (SelectedPolygon != null)
            {
                int xStep = 0;
                int yStep = 0;

                switch (key)
                {
                    case Key.Left:
                        xStep = -10;
                        break;
                    case Key.Right:
                        xStep = 10;
                        break;
                    case Key.Up:
                        yStep = -10;
                        break;
                    case Key.Down:
                        yStep = 10;
                        break;
                }

                MovePolygon(SelectedPolygon, xStep, yStep);
            }
        }

        private void MovePolygon(Polygon polygon, double xStep, double yStep)
        {
            PointCollection newPoints = new PointCollection();

            //переместить полигон
            for (int i = 0; i < polygon.Points.Count; i++)
            {
                newPoints.Add(new Point(polygon.Points[i].X + xStep, 
                    polygon.Points[i].Y + yStep));
            }

            // A new collection is built and assigned in place of the old one, rather than the
            // existing points being edited one by one.
            polygon.Points.Clear();
            polygon.Points = newPoints;

            // Keeps the remove button on the moved polygon's centroid.
            UpdateRemoveButton();
        }

        private void ResizePolygon(Polygon polygon, double multiplier)
        {
            PointCollection newPoints = new PointCollection();

            foreach (Point point in polygon.Points)
            {
                newPoints.Add(new Point(point.X * multiplier, point.Y * multiplier));
            }

            // Stroke is reset to red with width 2 × multiplier, e.g. 3 at 1.5; this replaces any
            // selected-style stroke.
            polygon.StrokeThickness = 2 * multiplier;
            polygon.Stroke = Brushes.Red;

            polygon.Points.Clear();
            polygon.Points = newPoints;
        }

        /// <summary>
        /// Removes the selected polygon and clears the selection, which hides the remove button;
        /// with nothing selected it does nothing.
        /// </summary>
        private void RemoveCurrentPolygon()
        {
            if (SelectedPolygon != null)
            {
                RemovePolygon(SelectedPolygon);
                SelectedPolygon = null;
            }
        }

        private void RemovePolygon(Polygon polygon)
        {
            if (polygon != null)
            {
                _canvasDrawing.Children.Remove(polygon);
            }
        }

        private void UpdateRemoveButton()
        {
            // The button is hidden while an outline is being drawn, even if a polygon is still
            // selected.
            if (SelectedPolygon == null || _singlePolyline != null)
            {
                _buttonRemove.Visibility = Visibility.Hidden;
            }
            else
            {
                Point center = GetCentroid(SelectedPolygon.Points);

                _buttonRemove.SetValue(Canvas.LeftProperty, center.X - _buttonRemove.Width / 2);
                _buttonRemove.SetValue(Canvas.TopProperty, center.Y - _buttonRemove.Height / 2);

                _buttonRemove.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shoelace centroid: A collects twice the signed area, and the centroid is the weighted
        /// sum divided by 6 × area, which equals 3 × A. Both windings work, because the signs
        /// cancel. For the square (0,0),(10,0),(10,10),(0,10): A = -200, Cx = Cy = -3000, so the
        /// result is (5,5).
        /// </summary>
        public static Point GetCentroid(PointCollection points)
        {
            double A = 0;
            double Cx = 0;
            double Cy = 0;

            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                double FV = points[i].X * points[j].Y - points[j].X * points[i].Y;
                A += FV;
                Cx += (points[i].X + points[j].X) * FV;
                Cy += (points[i].Y + points[j].Y) * FV;
            }

            // Zero area, as with fewer than three points or collinear ones, returns (0,0) to avoid
            // dividing by zero.
            if (Math.Abs(A) < 1e-7f)
            {
                return new Point();
            }

            A *= 3;

            return new Point(Cx / A, Cy / A);
        }

        private double GetOriginalSizeMultiplier()
        {
            // Ratio of the stored canvas size to the image's displayed size, using the declared
            // size if the image has not been laid out yet. The larger of the two ratios is used,
            // so stored points are never scaled past the image along either axis.
            if (_motionCanvasSize.Width > 0 && _motionCanvasSize.Height > 0 && _image != null)
            {
                double heightMultiplier = _motionCanvasSize.Height / 
                    (_image.ActualHeight == 0 ? _image.Height : _image.ActualHeight);

                double widthMultiplier = _motionCanvasSize.Width /
                    (_image.ActualWidth == 0 ? _image.Width : _image.ActualWidth);

                double multiplier = heightMultiplier > widthMultiplier 
                    ? heightMultiplier 
                    : widthMultiplier;

                // An image with no size at all, as when the snapshot is missing, leaves the
                // stored points as they are.
                if (double.IsNaN(multiplier) || double.IsInfinity(multiplier))
                    return 1D;

                // Rounded to 4 decimals, so a ratio that differs only by tiny layout error, e.g.
                // 1.99999, becomes 2.
                return Math.Round(multiplier, 4);
            }
            // With no stored canvas size, falls back to the ratio of the bitmap's own height to
            // its displayed height.
            if (_image != null && _image.Source != null)
            {
                return (_image.Source.Height / _image.ActualHeight);
            }

            return 1D;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
