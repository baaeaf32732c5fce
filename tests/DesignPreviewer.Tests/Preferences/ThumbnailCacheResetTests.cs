/*
 * This test runs the thumbnail-cache reset with every step replaced by a delegate that logs its
 * name and answers true, false or throws. It checks the order of the steps, which fallbacks are
 * taken, and that Explorer is always brought back. It also checks the outcome, whose stoppedBy
 * text says how Explorer was stopped.
 */
using DesignPreviewer.Preferences;

namespace DesignPreviewer.Tests;

public class ThumbnailCacheResetTests
{
    // Each Explorer step answers 't' (true), 'f' (false) or 'x' (throws); a cache count of -1 throws.
    // Stopping our hosts always throws, and the run must go on regardless.
    [Theory]
    [InlineData('t', 'f', 'f', 0, "hosts gentle delete back", "Restart Manager")]
    [InlineData('f', 'f', 'f', 0, "hosts gentle running delete back", "already closed")]
    [InlineData('x', 'x', 't', 2, "hosts gentle running hard delete back", "ended directly")]
    [InlineData('f', 't', 'x', -1, "hosts gentle running hard delete back", "not stopped")]
    public void Run_KeepsTheOrder_FallsBack_AndBringsExplorerBack(
        char gentle, char running, char hard, int left, string steps, string stoppedBy)
    {
        var log = new List<string>();
        // The name is logged before the answer, so a step that throws still appears in the log.
        Func<bool> Step(string name, char answer) => () =>
        {
            log.Add(name);
            return answer == 'x' ? throw new InvalidOperationException() : answer == 't';
        };

        var outcome = ThumbnailCacheReset.Run(new ThumbnailCacheReset.Steps(
            StopOurHosts: () => { log.Add("hosts"); throw new InvalidOperationException(); },
            StopExplorerGently: Step("gentle", gentle),
            ExplorerStillRunning: Step("running", running),
            StopExplorerHard: Step("hard", hard),
            DeleteCacheAndCountLeft: () => { log.Add("delete"); return left < 0 ? throw new IOException() : left; },
            BringExplorerBack: () => log.Add("back")));

        Assert.Equal(steps, string.Join(' ', log));
        // The outcome counts as cleared only when nothing is left; a throwing delete is reported
        // as -1 files left.
        Assert.Equal(new ThumbnailCacheReset.Outcome(left == 0, left, stoppedBy), outcome);
    }
}
