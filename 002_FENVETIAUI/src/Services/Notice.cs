/*
 * Represents one bindable notification whose kind, title and message are fixed at construction.
 * Time, repeat count and read state can change, and their setters raise PropertyChanged both for
 * themselves and for the display properties derived from them. Glyph, accent brush, font weight,
 * time text and repeat marker are computed on each read, so bindings need only those
 * notifications.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace FENVETIA.UI.Services
{
    public sealed class Notice : INotifyPropertyChanged
    {
        DateTime _time;
        int _count;
        bool _read;

        public Notice(NoticeKind kind, string title, string message)
        {
            Kind = kind;
            // A null title or message becomes an empty string, so FullText never meets null.
            Title = title ?? "";
            Message = message ?? "";
            Time = DateTime.Now;
            // A new notice counts as arrived once, so CountText stays empty until Count exceeds 1.
            Count = 1;
        }

        public NoticeKind Kind { get; }
        public string Title { get; }
        public string Message { get; }

        public DateTime Time
        {
            get => _time;
            // TimeText is derived from Time, so both names are raised for bindings.
            set { _time = value; OnChanged(nameof(Time)); OnChanged(nameof(TimeText)); }
        }

        public int Count
        {
            get => _count;
            set { _count = value; OnChanged(nameof(Count)); OnChanged(nameof(CountText)); }
        }

        /// <summary>True once the Notify Center has been opened since this arrived.</summary>
        public bool IsRead
        {
            get => _read;
            // Weight follows IsRead, so it is notified too; unread notices show semi-bold.
            set { _read = value; OnChanged(nameof(IsRead)); OnChanged(nameof(Weight)); }
        }

        public FontWeight Weight => IsRead ? FontWeights.Normal : FontWeights.SemiBold;

        public string Glyph => Kind switch
        {
            NoticeKind.Success => "\uE73E", // CheckMark
            NoticeKind.Warning => "\uE7BA", // Warning
            NoticeKind.Error => "\uEA39",   // ErrorBadge
            _ => "\uE946"                    // Info
        };

        // One colour per kind, so no XAML is tied to theme resources.
        public static readonly Brush InfoBrush = Frozen(45, 125, 246);
        public static readonly Brush SuccessBrush = Frozen(46, 158, 79);
        public static readonly Brush WarningBrush = Frozen(224, 154, 26);
        public static readonly Brush ErrorBrush = Frozen(198, 40, 40);

        /// <summary>
        /// A frozen brush is read-only, which lets these shared static instances be used from any
        /// thread.
        /// </summary>
        static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public Brush AccentBrush => Kind switch
        {
            NoticeKind.Success => SuccessBrush,
            NoticeKind.Warning => WarningBrush,
            NoticeKind.Error => ErrorBrush,
            _ => InfoBrush
        };

        public string TimeText => Time.ToString("HH:mm:ss");
        public override string ToString() => FullText;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling member's name when none is passed; the setters
        /// here always pass names explicitly.
        /// </summary>
        void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The repeat marker, shown only once the notice has come in more than once.
        /// </summary>
        public string CountText => Count > 1 ? $"×{Count}" : "";

        /// <summary>Title and message joined, so one search covers what the user has seen.</summary>
        public string FullText => string.IsNullOrWhiteSpace(Title) ? Message : $"{Title} - {Message}";
    }
}
