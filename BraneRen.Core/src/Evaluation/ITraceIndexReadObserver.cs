/*
 * Internal callbacks for reading an index file: one at the start, one for each row with its line
 * number, and one at completion with a cancelled flag.
 */
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

internal interface ITraceIndexReadObserver
{
    void OnIndexFileReadStarted(string path);
    void OnIndexFileRowRead(string path, long lineNumber);
    void OnIndexFileReadCompleted(string path, bool cancelled);
}
