using System.Collections.Generic;

namespace GaldaZa.FO76Launcher;

// News feed payload: a JSON object {"items":[{"date","text"}]}.
internal record NewsItem(string date, string text);
/// <summary>
/// Parameter names match the JSON keys exactly, since System.Text.Json compares names
/// case-sensitively by default.
/// </summary>
internal record NewsFeed(List<NewsItem> items);

internal record AccResp(bool ok, string error, string username);
