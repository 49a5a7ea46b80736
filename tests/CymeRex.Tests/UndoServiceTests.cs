using Xunit;
using ZaldeDor.Layouts;

namespace CymeRex.Tests;

// The history is one per process, so these tests run alone.
[Collection("Process-wide state")]
public class UndoServiceTests
{
    [Fact]
    public void UndoReversesAndRedoRepeats()
    {
        string title = "new";
        UndoService.Push("Rename panel", redo: () => title = "new", undo: () => title = "old");
        Assert.Equal("Rename panel", UndoService.PeekDescription());

        // Undo moves the entry from the undo side to the redo side.
        UndoService.UndoLastOperation();
        Assert.Equal("old", title);
        Assert.Equal("Rename panel", UndoService.PeekRedoDescription());

        UndoService.RedoLastOperation();
        Assert.Equal("new", title);
        Assert.Equal("Rename panel", UndoService.PeekDescription());
        // After a redo, the redo side is empty again.
        Assert.Null(UndoService.PeekRedoDescription());
    }

    [Fact]
    public void AnOperationRepeatedByRedoIsNotPushedAgainAndANewOneEmptiesRedo()
    {
        // A delete that records itself, as the surface's panel delete does.
        int deletes = 0;
        void Delete()
        {
            deletes++;
            // Redo calls Delete, which pushes again. The service must skip that push, or the
            // history would hold the entry twice.
            UndoService.Push("Delete panel", redo: Delete, undo: () => { });
        }
        Delete();
        UndoService.UndoLastOperation();
        UndoService.RedoLastOperation();
        // Once by the first call, once by the redo.
        Assert.Equal(2, deletes);
        UndoService.UndoLastOperation();
        Assert.NotEqual("Delete panel", UndoService.PeekDescription());   // only one entry was there

        UndoService.Push("Move panel", () => { }, () => { });
        // A new push clears whatever redo held.
        Assert.Null(UndoService.PeekRedoDescription());
    }
}
