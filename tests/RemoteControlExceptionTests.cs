/*
 * Checks MakeException against a table holding every code it switches on, plus one code it does
 * not know. For each row, the result must be exactly the listed type and must carry the code and
 * message unchanged.
 */
using System;
using Ellalin.MetroproRemoteControl.Client.Interop;
using Xunit;

public class RemoteControlExceptionTests
{
    [Fact]
    public void MakeExceptionGivesEachCodesTypeAndTheBaseTypeForAnUnknownCode()
    {
        // The last row, 0x20000013, matches no case, so the default branch must give the base
        // type.
        var table = new (int code, Type type)[]
        {
            (0x10000001, typeof(MetroproNotAvailableException)),
            (0x10000002, typeof(MetroproScriptFailedException)),
            (0x10000003, typeof(MetroproScriptContextException)),
            (0x10000004, typeof(MetroproBusyException)),
            (0x10000005, typeof(MetroproCantWriteFileException)),
            (0x10000006, typeof(MetroproTimeoutException)),
            (0x10000007, typeof(MetroproControlException)),
            (0x20000001, typeof(ClientRpcBindingException)),
            (0x20000002, typeof(ClientOutOfMemoryException)),
            (0x20000003, typeof(ClientProgramException)),
            (0x20000004, typeof(ClientInterfaceException)),
            (0x20000005, typeof(ClientCantWriteFileException)),
            (0x20000011, typeof(ClientTimeoutWaitingForIdleException)),
            (0x20000012, typeof(ClientTimeoutWaitingForScriptException)),
            (0x20000013, typeof(RemoteControlException)),
        };
        foreach (var (code, type) in table)
        {
            RemoteControlException e = RemoteControlException.MakeException(code, "message");
            // IsType needs the exact type, so mapping a code to a subclass or base class of the
            // listed type fails the test.
            Assert.IsType(type, e);
            Assert.Equal(code, e.ErrorCode);
            Assert.Equal("message", e.Message);
        }
    }
}
