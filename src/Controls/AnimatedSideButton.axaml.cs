/*
 * A user control that places an inner button between two side images and animates the images apart
 * on hover. The constructor gives the left image a plain translation and the right image a
 * 180-degree rotation followed by its own translation. It also installs X transitions and
 * re-raises the inner button's Click as this control's Click. Pointer-over and pressed changes on
 * the inner button, and changes to the two text brushes, all go through UpdateState, which
 * recomputes image offsets, text brush and press offset from the current state. Changing
 * AnimationDuration rebuilds the transitions, so later moves use the new timing.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Launcher.Controls
{
    public partial class AnimatedSideButton : UserControl
    {
        public static readonly StyledProperty<double> ButtonWidthProperty =
            AvaloniaProperty.Register<AnimatedSideButton, double>(nameof(ButtonWidth), double.NaN);

        public static readonly StyledProperty<IImage> SideImageProperty =
            AvaloniaProperty.Register<AnimatedSideButton, IImage>(nameof(SideImage));

        public static readonly StyledProperty<double> SideHeightProperty =
            AvaloniaProperty.Register<AnimatedSideButton, double>(nameof(SideHeight), 40d);

        public static readonly StyledProperty<Thickness> SideMarginProperty =
            AvaloniaProperty.Register<AnimatedSideButton, Thickness>(nameof(SideMargin));

        public static readonly StyledProperty<double> AnimationOffsetProperty =
            AvaloniaProperty.Register<AnimatedSideButton, double>(nameof(AnimationOffset), 10d);

        public static readonly StyledProperty<TimeSpan> AnimationDurationProperty =
            AvaloniaProperty.Register<AnimatedSideButton, TimeSpan>(nameof(AnimationDuration), TimeSpan.FromMilliseconds(200));

        public static readonly StyledProperty<string?> ButtonTextProperty =
            AvaloniaProperty.Register<AnimatedSideButton, string?>(nameof(ButtonText));

        public static readonly StyledProperty<IBrush> TextColorProperty =
            AvaloniaProperty.Register<AnimatedSideButton, IBrush>(nameof(TextColor), Brushes.White);

        public static readonly StyledProperty<IBrush> HoverTextColorProperty =
            AvaloniaProperty.Register<AnimatedSideButton, IBrush>(nameof(HoverTextColor), Brushes.Cyan);

        public static readonly StyledProperty<double> TextSizeProperty =
            AvaloniaProperty.Register<AnimatedSideButton, double>(nameof(TextSize), 14d);

        public static readonly StyledProperty<FontWeight> TextWeightProperty =
            AvaloniaProperty.Register<AnimatedSideButton, FontWeight>(nameof(TextWeight), FontWeight.SemiBold);

        /// <summary>
        /// A fixed shift of 10 units: the left image moves by its negative, the right by its
        /// positive value.
        /// </summary>
        private const double HoverShift = 10d;

        /// <summary>
        /// These two instances stay the images' render transforms for the control's lifetime:
        /// UpdateState writes their X and UpdateTransitions attaches transitions to them, so
        /// replacing them would detach both.
        /// </summary>
        private readonly TranslateTransform leftMove = new TranslateTransform();
        private readonly TranslateTransform rightMove = new TranslateTransform();

        public AnimatedSideButton()
        {
            InitializeComponent();

            LeftImage.RenderTransform = leftMove;

            // The rotation comes first in the group, so the right image is mirrored. rightMove's X
            // is applied after it, in screen space, where a positive value still moves the image
            // right.
            var rightGroup = new TransformGroup();
            rightGroup.Children.Add(new RotateTransform(180));
            rightGroup.Children.Add(rightMove);
            RightImage.RenderTransform = rightGroup;

            // Transitions are attached before the first UpdateState; X starts at 0 there, so the
            // initial call shows no animation.
            UpdateTransitions();

            // The sender is replaced with this control, so subscribers see the AnimatedSideButton
            // rather than the inner button.
            InnerButton.Click += (sender, e) => Click?.Invoke(this, e);
            InnerButton.PropertyChanged += (sender, e) =>
            {
                // Only these two properties change what UpdateState draws; other inner-button
                // property changes are ignored.
                if (e.Property == Button.IsPressedProperty || e.Property == InputElement.IsPointerOverProperty)
                {
                    UpdateState();
                }
            };

            UpdateState();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Property changes can arrive before InitializeComponent has set the named parts, and
            // returning here keeps UpdateState from dereferencing a null text block.
            if (ButtonTextBlock is null) return;

            if (change.Property == TextColorProperty || change.Property == HoverTextColorProperty)
            {
                UpdateState();
            }
            else if (change.Property == AnimationDurationProperty)
            {
                UpdateTransitions();
            }
        }

        private void UpdateTransitions()
        {
            // Each transform gets a new collection holding one DoubleTransition on X. With the
            // default 200 ms, a hover change slides each image 10 units over 200 ms instead of
            // jumping.
            foreach (var transform in new[] { leftMove, rightMove })
            {
                transform.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = TranslateTransform.XProperty,
                        Duration = AnimationDuration
                    }
                };
            }
        }

        private void UpdateState()
        {
            bool hover = InnerButton.IsPointerOver;
            bool pressed = InnerButton.IsPressed;

            // On hover the images move outward, left to -10 and right to +10. Leaving hover
            // returns both to 0, animated by the transitions.
            leftMove.X = hover ? -HoverShift : 0;
            rightMove.X = hover ? HoverShift : 0;

            ButtonTextBlock.Foreground = hover ? HoverTextColor : TextColor;
            // While the button is pressed, the text is nudged 1 unit down, and clearing the
            // transform on release puts it back.
            ButtonTextBlock.RenderTransform = pressed ? new TranslateTransform(0, 1) : null;
        }

        public double ButtonWidth
        {
            get => GetValue(ButtonWidthProperty);
            set => SetValue(ButtonWidthProperty, value);
        }

        public event EventHandler<RoutedEventArgs>? Click;

        public IImage? SideImage
        {
            get => GetValue(SideImageProperty);
            set => SetValue(SideImageProperty, value);
        }

        public double SideHeight
        {
            get => GetValue(SideHeightProperty);
            set => SetValue(SideHeightProperty, value);
        }

        public Thickness SideMargin
        {
            get => GetValue(SideMarginProperty);
            set => SetValue(SideMarginProperty, value);
        }

        public double AnimationOffset
        {
            get => GetValue(AnimationOffsetProperty);
            set => SetValue(AnimationOffsetProperty, value);
        }

        public TimeSpan AnimationDuration
        {
            get => GetValue(AnimationDurationProperty);
            set => SetValue(AnimationDurationProperty, value);
        }

        public string? ButtonText
        {
            get => GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public IBrush TextColor
        {
            get => GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public IBrush HoverTextColor
        {
            get => GetValue(HoverTextColorProperty);
            set => SetValue(HoverTextColorProperty, value);
        }

        public double TextSize
        {
            get => GetValue(TextSizeProperty);
            set => SetValue(TextSizeProperty, value);
        }

        public FontWeight TextWeight
        {
            get => GetValue(TextWeightProperty);
            set => SetValue(TextWeightProperty, value);
        }
    }
}
