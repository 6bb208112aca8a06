/*
 * Loads the news feed and shows its items as a scrolling ticker. The source is an environment
 * variable or the configured URL or file path. An unreachable URL falls back to the bundled copy.
 * Any other failure leaves the ticker hidden and writes only the exception type to the updater
 * log.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DD_FO76.App;

using System.Text.Json.Nodes;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GaldaZa.FO76Launcher;

public partial class MainWindow
{
    private async Task LoadNews()
    {
        try
        {
            // The environment variable overrides the config. A source that doesn't start with http
            // is read as a local file path.
            var src = Environment.GetEnvironmentVariable("DDFO76_NEWS_URL") ?? cfg.newsUrl;
            string json;
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // cache-bust so a freshly-published announcement shows immediately
                    json = await Http.GetStringAsync(src + (src.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                }
                catch
                {
                    // feed unreachable: fall back to the bundled news.json
                    using var bundled = Res.Open("news.json");
                    if (bundled == null) return;
                    using var reader = new StreamReader(bundled);
                    json = reader.ReadToEnd();
                }
            }
            else
                json = await File.ReadAllTextAsync(src);
            var feed = JsonSerializer.Deserialize<NewsFeed>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Blank items are dropped before at most 20 are taken. An item with a date reads
            // "date: text".
            var items = feed?.items?.Where(i => !string.IsNullOrWhiteSpace(i.text))
                .Take(20).Select(i => (string.IsNullOrWhiteSpace(i.date) ? "" : i.date + ": ") + i.text.Trim()).ToList();
            if (items != null && items.Count > 0)
            {
                TickerText.Text = string.Join("     •     ", items);
                TickerBorder.Visibility = Visibility.Visible;
                TickerBorder.UpdateLayout();
                // Measuring with infinite space gives the full width of the text on a single line.
                TickerText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var w = TickerBorder.ActualWidth > 0 ? TickerBorder.ActualWidth : ActualWidth;
                var tw = TickerText.DesiredSize.Width;
                // The text travels from the right edge until it is fully off the left, at about 70
                // pixels per second but never in under 8 seconds. For example, w = 700 and tw =
                // 1400 give 2100 / 70 = 30 seconds per pass.
                var anim = new DoubleAnimation(w, -tw, TimeSpan.FromSeconds(Math.Max(8, (w + tw) / 70.0)));
                anim.RepeatBehavior = RepeatBehavior.Forever;
                TickerText.BeginAnimation(Canvas.LeftProperty, anim);
            }
        }
        catch (Exception ex) { Updater.Log("news unavailable: " + ex.GetType().Name); }
    }
}
