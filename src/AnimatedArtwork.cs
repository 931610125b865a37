/*
 * Plays frame sequences on an Image through two attached properties, one for the resting look and
 * one for hover. Setting either property on an Image creates a private Playback object once and
 * keeps it in a hidden attached property. Playback watches the Image's templated parent Button for
 * pointer and enabled changes and switches between the two sequences. A render-priority
 * DispatcherTimer steps through the frames using each frame's own delay, and it runs only while
 * the Image is loaded, visible and showing more than one frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EltaBex.Launcher.Services;

namespace EltaBex.Launcher;

public static class AnimatedArtwork {
    public static readonly DependencyProperty NormalProperty = DependencyProperty.RegisterAttached(
        "Normal", typeof(ImageSequence), typeof(AnimatedArtwork),
        new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty HoverProperty = DependencyProperty.RegisterAttached(
        "Hover", typeof(ImageSequence), typeof(AnimatedArtwork), new PropertyMetadata(null, Changed));

    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(Playback), typeof(AnimatedArtwork));

    public static void SetNormal(DependencyObject target, ImageSequence value) {
        target.SetValue(NormalProperty, value);
    }

    public static ImageSequence GetNormal(DependencyObject target) {
        return (ImageSequence)target.GetValue(NormalProperty);
    }

    public static void SetHover(DependencyObject target, ImageSequence value) {
        target.SetValue(HoverProperty, value);
    }

    public static ImageSequence GetHover(DependencyObject target) {
        return (ImageSequence)target.GetValue(HoverProperty);
    }

    /// <summary>
    /// Both public properties share this callback. Targets that are not Image are ignored, and the
    /// first change creates the Playback, so later changes reuse the same timer and subscriptions.
    /// </summary>
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e) {
        if (target is not Image image) return;
        var state = image.GetValue(StateProperty) as Playback;
        if (state is null) {
            state = new Playback(image);
            image.SetValue(StateProperty, state);
        }
        state.Update();
    }

    private sealed class Playback {
        private readonly Image image;
        private readonly DispatcherTimer timer = new(DispatcherPriority.Render);
        private Button? owner;
        private ImageSequence? sequence;
        /// <summary>
        /// Index into the current sequence. Update resets it to 0 only when it switches to a
        /// different sequence object.
        /// </summary>
        private int frame;

        public Playback(Image image) {
            this.image = image;
            timer.Tick += (_, _) => {
                if (sequence is null || !image.IsLoaded || !image.IsVisible) {
                    timer.Stop();
                    return;
                }
                // The index wraps around: with 3 frames, frame 2 advances to (2 + 1) % 3 = 0. The
                // next interval is the delay of the frame just shown.
                frame = (frame + 1) % sequence.Frames.Count;
                image.Source = sequence.Frames[frame];
                timer.Interval = TimeSpan.FromMilliseconds(sequence.Delays[frame]);
            };
            image.Loaded += (_, _) => {
                // The Image belongs to the Button control template, not the window tree.
                owner = image.TemplatedParent as Button;
                if (owner is not null) {
                    owner.MouseEnter += PointerChanged;
                    owner.MouseLeave += PointerChanged;
                    owner.IsEnabledChanged += EnabledChanged;
                }
                Update();
            };
            // Unsubscribing and clearing owner here stops a later Loaded from attaching the same
            // handlers twice.
            image.Unloaded += (_, _) => {
                timer.Stop();
                if (owner is not null) {
                    owner.MouseEnter -= PointerChanged;
                    owner.MouseLeave -= PointerChanged;
                    owner.IsEnabledChanged -= EnabledChanged;
                    owner = null;
                }
            };
            image.IsVisibleChanged += (_, _) => Update();
        }

        private void PointerChanged(object sender, MouseEventArgs e) => Update();
        private void EnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => Update();

        public void Update() {
            // Hover is used only when the owning Button is enabled and under the pointer, and
            // Normal is the fallback if no Hover sequence is set. Before Loaded, owner is null, so
            // Normal is used.
            var active = owner is not null && owner.IsEnabled && owner.IsMouseOver
                ? GetHover(image) ?? GetNormal(image)
                : GetNormal(image);
            if (!ReferenceEquals(active, sequence)) { sequence = active; frame = 0; }
            if (sequence is null) {
                image.Source = null;
                timer.Stop();
                return;
            }
            image.Source = sequence.Frames[frame];
            // Single-frame sequences stay static, and the timer is started only if it is not
            // already running.
            if (sequence.Frames.Count > 1 && image.IsLoaded && image.IsVisible) {
                timer.Interval = TimeSpan.FromMilliseconds(sequence.Delays[frame]);
                if (!timer.IsEnabled) timer.Start();
            } else {
                timer.Stop();
            }
        }
    }
}
