/*
 * Lays children out row by row in equal-sized cells, with optional fixed column or row counts,
 * spacing between cells, and a minimum column width that lowers the column count when space is
 * narrow. Measure and arrange both call GetLayout with the current width, so the two passes agree
 * on the grid shape when they get the same width. Any change to the five layout properties
 * invalidates measure, so both passes run again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Windows.Foundation;

namespace MouseSuite.App.Controls
{
    /// <summary>
    /// Children are placed in row-major order. With 3 columns, the fifth child (index 4) lands in
    /// row 1, column 1.
    /// </summary>
    public sealed class UniformGrid : Panel
    {
        /// <summary>
        /// A value of 0 or less for Columns or Rows means that count is derived from the number of
        /// children.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(nameof(Columns), typeof(int), typeof(UniformGrid),
                new PropertyMetadata(0, OnLayoutPropertyChanged));

        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register(nameof(Rows), typeof(int), typeof(UniformGrid),
                new PropertyMetadata(0, OnLayoutPropertyChanged));

        public static readonly DependencyProperty ColumnSpacingProperty =
            DependencyProperty.Register(nameof(ColumnSpacing), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        public static readonly DependencyProperty MinColumnWidthProperty =
            DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        public static readonly DependencyProperty RowSpacingProperty =
            DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        public int Rows
        {
            get => (int)GetValue(RowsProperty);
            set => SetValue(RowsProperty, value);
        }

        public double ColumnSpacing
        {
            get => (double)GetValue(ColumnSpacingProperty);
            set => SetValue(ColumnSpacingProperty, value);
        }

        public double MinColumnWidth
        {
            get => (double)GetValue(MinColumnWidthProperty);
            set => SetValue(MinColumnWidthProperty, value);
        }

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        /// <summary>
        /// Each child is measured against one cell's share of the space left after spacing, or
        /// unconstrained along an infinite axis.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            int childCount = Children.Count;
            if (childCount == 0)
            {
                return new Size(0, 0);
            }

            var (columns, rows) = GetLayout(childCount, availableSize.Width);
            double horizontalSpacing = ColumnSpacing * Math.Max(0, columns - 1);
            double verticalSpacing = RowSpacing * Math.Max(0, rows - 1);
            double cellWidth = double.IsInfinity(availableSize.Width)
                ? double.PositiveInfinity
                : Math.Max(0, (availableSize.Width - horizontalSpacing) / columns);
            double cellHeight = double.IsInfinity(availableSize.Height)
                ? double.PositiveInfinity
                : Math.Max(0, (availableSize.Height - verticalSpacing) / rows);
            Size childAvailable = new(cellWidth, cellHeight);

            double maxChildWidth = 0;
            double maxChildHeight = 0;
            foreach (UIElement child in Children)
            {
                child.Measure(childAvailable);
                maxChildWidth = Math.Max(maxChildWidth, child.DesiredSize.Width);
                maxChildHeight = Math.Max(maxChildHeight, child.DesiredSize.Height);
            }

            // With a bounded width the panel asks for all of it. With infinite width it asks for
            // the widest child times the column count plus spacing. Height always comes from the
            // tallest child times the row count plus spacing.
            double desiredWidth = double.IsInfinity(availableSize.Width)
                ? maxChildWidth * columns + horizontalSpacing
                : availableSize.Width;
            double desiredHeight = maxChildHeight * rows + verticalSpacing;
            return new Size(desiredWidth, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int childCount = Children.Count;
            if (childCount == 0)
            {
                return finalSize;
            }

            var (columns, rows) = GetLayout(childCount, finalSize.Width);
            double horizontalSpacing = ColumnSpacing * Math.Max(0, columns - 1);
            double verticalSpacing = RowSpacing * Math.Max(0, rows - 1);
            // For example, a width of 330 with 3 columns and ColumnSpacing 15 leaves 300 after
            // spacing. That gives 100-wide cells at x = 0, 115 and 230.
            double cellWidth = Math.Max(0, (finalSize.Width - horizontalSpacing) / columns);
            double cellHeight = rows == 0
                ? 0
                : Math.Max(0, (finalSize.Height - verticalSpacing) / rows);

            for (int index = 0; index < childCount; index++)
            {
                int column = index % columns;
                int row = index / columns;
                double x = column * (cellWidth + ColumnSpacing);
                double y = row * (cellHeight + RowSpacing);
                Children[index].Arrange(new Rect(x, y, cellWidth, cellHeight));
            }

            return finalSize;
        }

        /// <summary>
        /// Always returns at least one column and one row. With neither count set the result is a
        /// single column. With only Rows set, for example Rows 2 and 7 children, columns become
        /// ceil(7 / 2) = 4.
        /// </summary>
        private (int Columns, int Rows) GetLayout(int childCount, double availableWidth)
        {
            int columns = Columns > 0 ? Columns : 0;
            int rows = Rows > 0 ? Rows : 0;

            if (columns <= 0 && rows <= 0)
            {
                columns = 1;
            }

            if (columns <= 0)
            {
                columns = (int)Math.Ceiling(childCount / (double)rows);
            }

            if (MinColumnWidth > 0 && !double.IsInfinity(availableWidth))
            {
                // Each column takes MinColumnWidth plus one spacing, and adding one spacing to the
                // width covers the last column, which has none after it. For example, a width of
                // 335 with MinColumnWidth 100 and spacing 10 gives floor(345 / 110) = 3 columns.
                int maxColumnsForWidth = (int)Math.Floor((availableWidth + ColumnSpacing) / (MinColumnWidth + ColumnSpacing));
                columns = Math.Min(columns, Math.Max(1, maxColumnsForWidth));
            }

            // Rows are worked out after the width cap, so a reduced column count adds rows instead
            // of overflowing, even where Rows is set.
            if (rows <= 0 || rows * columns < childCount)
            {
                rows = (int)Math.Ceiling(childCount / (double)columns);
            }

            return (Math.Max(1, columns), Math.Max(1, rows));
        }

        /// <summary>
        /// Invalidating measure also leads to a new arrange pass, so spacing and count changes are
        /// applied to child positions.
        /// </summary>
        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UniformGrid panel)
            {
                panel.InvalidateMeasure();
            }
        }
    }
}
