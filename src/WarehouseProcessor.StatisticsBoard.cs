/*
 * Renders grouped statistics boards: signs that share a group key are indexed by cell number, and
 * each group with an anchor cell gets a title, a three-cell header and twelve metric cells. A
 * remembered manual control, refreshed from cells 1, 2 and -2 just before it is read, can fix the
 * page and period for up to 60 seconds after its last change; otherwise pages rotate by wall-clock
 * time. When no peer is within wake range, the twelve metric cells show a sleep layout instead.
 * Page content comes from history windows and item sums, current store inventories, and, on the
 * fifth page, a network overview.
 */
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        private void WriteStatisticsBoard(string id, string language, IEnumerable<ServersideQoLZDO> statsSigns, WarehouseStatsHistory history, List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry, IReadOnlyList<Peer> peers, List<WarehouseNode> network, List<ServersideQoLZDO> containers, float markerRange2)
        {
            // Signs whose group key is missing or whitespace are ignored; each remaining key forms
            // one board.
            foreach (IGrouping<string,ServersideQoLZDO> group in statsSigns.Where(x => !string.IsNullOrWhiteSpace(x.ZDO.GetString(StatsGroupKey, string.Empty))).GroupBy(x => x.ZDO.GetString(StatsGroupKey, string.Empty)))
            {
                // If several signs claim the same cell number, only the first is used; signs with
                // no cell key fall under -1.
                Dictionary<int,ServersideQoLZDO> cells = group.GroupBy(x => x.ZDO.GetInt(StatsCellKey, -1)).ToDictionary(x => x.Key, x => x.First());
                // A group without its anchor cell is skipped entirely, so nothing is written to
                // any of its signs.
                if (!cells.TryGetValue(StatsAnchorCell, out _)) continue;

                // Capturing runs before the lookup below, so a control change on this pass is
                // already visible to it.
                CaptureStatsControls(group.Key, cells);
                StatsControl control = null;
                if (_statsControls.TryGetValue(group.Key, out StatsControl remembered))
                {
                    // A control untouched for 60 seconds is dropped, so automatic paging and
                    // period selection resume; the same 60 feeds the countdown on the control
                    // sign.
                    if ((DateTime.UtcNow - remembered.ChangedAt).TotalSeconds >= 60)
                    {
                        _statsControls.Remove(group.Key);
                    }
                    else
                    {
                        control = remembered;
                    }
                }
                // Clamped to at least 1 so a zero or negative setting cannot make the board
                // unwakeable.
                float wakeRange = Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.BoardWakeDistance.Value);
                bool awake = IsPanelAwake(peers, cells.Values, wakeRange);

                // The title cell is written before the sleep check, so it stays current even while
                // the board sleeps.
                WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.title") + "\n" + id.ToUpperInvariant());
                if (!awake)
                {
                    WriteBoardCell(cells, 1, "<color=#8090a0>" + WarehouseLocalization.Text(language, "board.display_sleeping"));
                    WriteBoardCell(cells, 2, "<color=white>" + WarehouseLocalization.Format(language, "board.wake", wakeRange.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
                    WriteBoardCell(cells, 3, "<color=#8090a0>90 " + WarehouseLocalization.Text(language, "stats.days_short"));
                    // The layout spreads the localized sleep word over the twelve metric cells;
                    // its first LabelLength characters are tinted cyan, the rest grey.
                    SleepDisplayPolicy.Layout layout = SleepDisplayPolicy.Create(WarehouseLocalization.Text(language, "stats.sleep_word"), 12);
                    for (int i = 0; i < 12; i++)
                    {
                        string color = i < layout.LabelLength ? "#80ffff" : "#8090a0";
                        WriteBoardCell(cells, i + 4, $"<color={color}><size=180%>{layout.Text[i]}");
                    }
                    // Skips page rendering and the control sign, leaving cell -2 with whatever it
                    // last showed.
                    continue;
                }

                double pageSeconds = Math.Max(3f, ConfigBase<WarehouseConfig>.Instance.BoardPageSeconds.Value);
                // The fifth page (network overview) exists only when more than one valid node is
                // present.
                int pageCount = network.Count(x => x.Valid) > 1 ? 5 : 4;
                // A manual page is 1-based, hence the minus one; with no control or no page set,
                // it falls back to seconds since the Unix epoch divided by the page time, modulo
                // the page count, e.g. 125 s with 10 s pages and 4 pages gives 12 % 4 = page 0.
                int currentPage = control?.Page - 1 ?? (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds / pageSeconds) % pageCount;
                // Without a manual period, page 0 covers one day, page 3 covers 90 days and every
                // other page 30 days.
                int selectedDays = control?.Days ?? (currentPage == 3 ? 90 : (currentPage == 0 ? 1 : 30));

                // Page 1 in auto mode names all three periods it compares; page 0 in auto mode
                // reads as today.
                WriteBoardCell(cells, 1, "<color=white>" + WarehouseLocalization.Text(language, "stats.period") + "\n" + (control?.Days is null ? (currentPage == 1 ? "7 / 30 / 90" : (currentPage == 0 ? WarehouseLocalization.Text(language, "stats.today") : WarehouseLocalization.Format(language, "stats.days", selectedDays))) : WarehouseLocalization.Format(language, "stats.days", selectedDays)));
                WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.page")}\n{currentPage + 1} / {pageCount}");
                WriteBoardCell(cells, 3, "<color=white>" + WarehouseLocalization.Text(language, "stats.tracked_since") + "\n" + DayLabel(history.FirstDayKey));

                List<WarehouseStatsHistory.Day> window = history.Window(selectedDays);
                // The boolean picks incoming (true) or outgoing (false) per-item totals over the
                // same day window.
                Dictionary<string,int> incoming = history.SumItems(selectedDays, true);
                Dictionary<string,int> outgoing = history.SumItems(selectedDays, false);
                List<BoardMessage> messages = new List<BoardMessage>();

                if (currentPage == 0)
                {
                    int totalInput = window.Sum(x => x.Input);
                    int totalOutput = window.Sum(x => x.Output);
                    int currentItems = history.CurrentStock.Values.Sum();
                    // A store counts as active only if its inventory holds at least one non-empty
                    // stack; stores without an inventory still count toward the total.
                    int activeChests = stores.Count(x =>
                    {
                        IInventory inv = InventoryFor(registry, x);
                        return inv != null && inv.Items.Any(i => i != null && i.m_stack > 0);
                    });
                    // Share of active stores, e.g. 3 of 12 gives 25; an empty store list gives 0
                    // rather than dividing by zero.
                    double usage = stores.Count == 0 ? 0 : 100.0 * activeChests / stores.Count;
                    messages.Add(Metric(language, "stats.input", FormatAmount(totalInput), "#80ff80"));
                    messages.Add(Metric(language, "stats.output", FormatAmount(totalOutput), "#ffb347"));
                    messages.Add(SignedMetric(language, "stats.balance", totalInput - totalOutput));
                    // Integer division truncates, e.g. 150 in plus 50 out over 30 days shows 6.
                    messages.Add(Metric(language, "stats.per_day", FormatAmount((totalInput + totalOutput) / Math.Max(1, selectedDays)), "#80ffff"));
                    messages.Add(ItemMessage(language, "stats.top_input", incoming, "#80ff80"));
                    messages.Add(ItemMessage(language, "stats.top_output", outgoing, "#ffb347"));
                    messages.Add(Metric(language, "stats.current", FormatAmount(currentItems), "#80ffff"));
                    messages.Add(Metric(language, "stats.item_types", history.CurrentStock.Count.ToString(), "white"));
                    messages.Add(Metric(language, "stats.chests_now", activeChests + " / " + stores.Count, "white"));
                    messages.Add(Metric(language, "stats.avg_use", usage.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%", "#80ffff"));
                    // Two decimals of input over output, e.g. 300 / 120 gives 2.50; infinity when
                    // there is only input, a dash when both are zero.
                    string ratio = totalOutput > 0 ? ((double)totalInput / totalOutput).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : totalInput > 0 ? "∞" : "-";
                    messages.Add(Metric(language, "stats.ratio", ratio, "#80ffff"));
                    // Page 0 yields exactly twelve messages, one per metric cell.
                    messages.Add(Metric(language, "stats.days_tracked", history.TrackedDays.ToString(), "white"));
                }
                else if (currentPage == 1)
                {
                    // Auto mode compares 7, 30 and 90 days; manual mode shows the chosen window,
                    // the window before it of equal length (marked by the negative sign) and 90
                    // days. Three periods of four rows fill all twelve cells.
                    int[] periods = control?.Days is null ? new[] { 7, 30, 90 } : new[] { selectedDays, -selectedDays, 90 };
                    foreach (int period in periods)
                    {
                        List<WarehouseStatsHistory.Day> values = period < 0 ? history.PreviousWindow(-period) : history.Window(period);
                        int input = values.Sum(x => x.Input);
                        int output = values.Sum(x => x.Output);
                        string name = period < 0 ? WarehouseLocalization.Text(language, "stats.previous") : WarehouseLocalization.Format(language, "stats.days", period);
                        messages.Add(Metric(language, "stats.period", name, "white"));
                        messages.Add(Metric(language, "stats.input", FormatAmount(input), "#80ff80"));
                        messages.Add(Metric(language, "stats.output", FormatAmount(output), "#ffb347"));
                        messages.Add(SignedMetric(language, "stats.balance", input - output));
                    }
                }
                else if (currentPage == 2)
                {
                    // Net change per item over the union of both key sets, with a missing side
                    // counted as 0.
                    Dictionary<string,int> net = incoming.Keys.Union(outgoing.Keys).ToDictionary(k => k, k => (incoming.TryGetValue(k, out var a) ? a : 0) - (outgoing.TryGetValue(k, out var b) ? b : 0));
                    List<KeyValuePair<string,int>> rising = net.Where(x => x.Value > 0).OrderByDescending(x => x.Value).Take(2).ToList();
                    // Ascending order puts the largest losses first, since they are the most
                    // negative.
                    List<KeyValuePair<string,int>> falling = net.Where(x => x.Value < 0).OrderBy(x => x.Value).Take(2).ToList();
                    // With a one-day period, a single tracked day is enough; longer periods need
                    // at least seven.
                    bool enough = history.TrackedDays >= Math.Min(7, selectedDays);
                    // Projects days until empty for items that are being depleted and still in
                    // stock, e.g. 50 in stock with a net of -20 over 30 days gives 50 × 30 / 20 =
                    // 75 days. The earliest is shown; with too little history the empty source
                    // yields a dash.
                    var first = (enough ? net : new Dictionary<string,int>()).Where(x => x.Value < 0 && history.CurrentStock.ContainsKey(x.Key)).Select(x => new { x.Key, Days = (double)history.CurrentStock[x.Key] * selectedDays / -x.Value }).OrderBy(x => x.Days).FirstOrDefault();
                    messages.Add(TokenAt(language, "stats.rising", rising, 0, "#80ff80"));
                    messages.Add(TokenAt(language, "stats.rising", rising, 1, "#80ff80"));
                    messages.Add(TokenAt(language, "stats.falling", falling, 0, "#ff6666"));
                    messages.Add(TokenAt(language, "stats.falling", falling, 1, "#ff6666"));
                    messages.Add(Metric(language, "stats.empty_first", first == null ? "-" : LocalizedTokenName(first.Key, language), "#ffb347"));
                    messages.Add(Metric(language, "stats.eta", first == null ? "-" : first.Days.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " d", "#ffb347"));
                    // Compares the selected window with the equally long window before it.
                    List<WarehouseStatsHistory.Day> current = history.Window(selectedDays), previous = history.PreviousWindow(selectedDays);
                    messages.Add(Metric(language, "stats.input_change", PercentChange(language, current.Sum(x => x.Input), previous.Sum(x => x.Input)), "#80ffff"));
                    messages.Add(Metric(language, "stats.output_change", PercentChange(language, current.Sum(x => x.Output), previous.Sum(x => x.Output)), "#80ffff"));
                    messages.Add(ItemMessage(language, "stats.top_input", incoming, "#80ff80"));
                    messages.Add(ItemMessage(language, "stats.top_output", outgoing, "#ffb347"));
                    // Shows how many of the requested days are backed by data, capped at the
                    // period length.
                    int tracked = Math.Min(history.TrackedDays, selectedDays);
                    string confidenceValue = tracked + " / " + selectedDays + " d";
                    // Page 2 adds up to twelve rows: four trend rows, two depletion rows, two
                    // changes, two top items, confidence and net per day.
                    messages.Add(Metric(language, "stats.confidence", enough ? confidenceValue : WarehouseLocalization.Text(language, "stats.not_enough") + " " + confidenceValue, enough ? "#80ff80" : "#ffb347"));
                    // Integer division again, so small daily nets truncate toward zero.
                    messages.Add(Metric(language, "stats.net_day", FormatSignedAmount((window.Sum(x => x.Input) - window.Sum(x => x.Output)) / Math.Max(1, selectedDays)), "white"));
                }
                else if (currentPage == 3)
                {
                    // On an empty window every day lookup below is null and its value and date
                    // show a dash; on ties the earliest day in window order wins.
                    WarehouseStatsHistory.Day busyInput = window.OrderByDescending(x => x.Input).FirstOrDefault();
                    WarehouseStatsHistory.Day busyOutput = window.OrderByDescending(x => x.Output).FirstOrDefault();
                    WarehouseStatsHistory.Day peakStock = window.OrderByDescending(x => x.Stock).FirstOrDefault();
                    WarehouseStatsHistory.Day lowStock = window.OrderBy(x => x.Stock).FirstOrDefault();
                    // With no items the default pair has a null key, which the IsNullOrEmpty
                    // checks below turn into a dash.
                    KeyValuePair<string,int> topInput = incoming.OrderByDescending(x => x.Value).FirstOrDefault();
                    KeyValuePair<string,int> topOutput = outgoing.OrderByDescending(x => x.Value).FirstOrDefault();
                    messages.Add(Metric(language, "stats.busy_in", busyInput == null ? "-" : FormatAmount(busyInput.Input), "#80ff80"));
                    messages.Add(Metric(language, "stats.date", busyInput == null ? "-" : DayLabel(busyInput.Key), "white"));
                    messages.Add(Metric(language, "stats.busy_out", busyOutput == null ? "-" : FormatAmount(busyOutput.Output), "#ffb347"));
                    messages.Add(Metric(language, "stats.date", busyOutput == null ? "-" : DayLabel(busyOutput.Key), "white"));
                    messages.Add(Metric(language, "stats.peak", peakStock == null ? "-" : FormatAmount(peakStock.Stock), "#80ff80"));
                    messages.Add(Metric(language, "stats.date", peakStock == null ? "-" : DayLabel(peakStock.Key), "white"));
                    messages.Add(Metric(language, "stats.low", lowStock == null ? "-" : FormatAmount(lowStock.Stock), "#ffb347"));
                    messages.Add(Metric(language, "stats.date", lowStock == null ? "-" : DayLabel(lowStock.Key), "white"));
                    messages.Add(Metric(language, "stats.top_input", string.IsNullOrEmpty(topInput.Key) ? "-" : LocalizedTokenName(topInput.Key, language), "#80ff80"));
                    messages.Add(Metric(language, "stats.amount", string.IsNullOrEmpty(topInput.Key) ? "-" : FormatAmount(topInput.Value), "white"));
                    messages.Add(Metric(language, "stats.top_output", string.IsNullOrEmpty(topOutput.Key) ? "-" : LocalizedTokenName(topOutput.Key, language), "#ffb347"));
                    messages.Add(Metric(language, "stats.amount", string.IsNullOrEmpty(topOutput.Key) ? "-" : FormatAmount(topOutput.Value), "white"));
                }
                else
                {
                    // Overview rows are padded with dash rows to twelve; any beyond twelve are not
                    // shown.
                    NetworkOverview overview = GetNetworkOverview(language, network, containers, markerRange2, registry);
                    messages.AddRange(overview.Rows);
                    while (messages.Count < 12) messages.Add(new BoardMessage("-", "-", "white"));
                    // Overwrites the period header written above with the network title.
                    WriteBoardCell(cells, 1, "<color=#80ffff>" + WarehouseLocalization.Text(language, "network.statistics"));
                }

                // Every page branch supplies at least twelve messages, so indexing up to eleven
                // stays in range.
                for (int i = 0; i < 12; i++)
                {
                    BoardMessage item = messages[i];
                    WriteBoardCell(cells, i + 4, $"<color=white>{item.Name}\n<color={item.Color}>{item.Value}");
                }

                // The control sign at cell -2 is optional; boards without it just skip the status
                // text.
                if (cells.TryGetValue(-2, out ServersideQoLZDO controlSign))
                {
                    // In manual mode, unset days or page read as auto, and the countdown shows
                    // seconds left before the 60-second expiry, clamped at 0.
                    string status = control == null
                        ? "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.control") + "\n<color=white>E: 1-90 AUTO"
                        : "<color=#ffb347>" + WarehouseLocalization.Text(language, "stats.manual") + "\n<color=white>" + (control.Days is null ? WarehouseLocalization.Text(language, "common.auto") : WarehouseLocalization.Format(language, "stats.days", control.Days.Value)) + " · " + (control.Page is null ? WarehouseLocalization.Text(language, "common.auto") : WarehouseLocalization.Text(language, "stats.page_" + control.Page.Value)) + "\n" + WarehouseLocalization.Format(language, "stats.auto_in", Math.Max(0, 60 - (int)(DateTime.UtcNow - control.ChangedAt).TotalSeconds));
                    WriteBoardCell(cells, -2, status);
                }
            }
        }

        /// <summary>
        /// Reads a group's three control cells in a fixed order, cell 1, cell 2, then cell -2, each
        /// with its own pair of flags for CaptureStatsControl.
        /// </summary>
        private void CaptureStatsControls(string group, Dictionary<int,ServersideQoLZDO> cells)
        {
            CaptureStatsControl(group, cells, 1, true, false);
            CaptureStatsControl(group, cells, 2, false, true);
            CaptureStatsControl(group, cells, -2, true, true);
        }
    }
}
