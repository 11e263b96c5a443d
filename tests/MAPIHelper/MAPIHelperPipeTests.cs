/*
 * Runs one request and reply over the MAPI helper pipe inside a single process. A client and a
 * server open the same pipe name. The server's handler deserializes the ActionMessage and answers
 * with a HelperActionResultData holding the request's action, its message id and the Outlook
 * version read through the engine. The client's handler keeps only replies named
 * "HelperActionResultData", stores the decoded result and signals an event. The test thread blocks
 * on that event before checking the reply's fields.
 */
using System.Globalization;
using System.Threading;
using AsyncPipes;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using CV.GLL.Common;
using MigrationEngine;
using MigrationAssistant.Tests.MigrationEngine;
using Xunit;

namespace MigrationAssistant.Tests.MAPIHelper
{
    /// <summary>
    /// Sharing this xUnit collection with the engine tests keeps them from running in parallel,
    /// since they all write the same registry keys through MapiTestData.
    /// </summary>
    [Collection("StandIns")]
    public class HelperPipeTests
    {
        /// <summary>
        /// The helper's pipe round trip. MAPIHelperActions' handler casts to the WPF App, which Mono
        /// cannot load, so its steps are taken here as it takes them; the client side is the proxy's.
        /// </summary>
        [Fact]
        public void ActionSentOverThePipeIsAnsweredWithItsMessageId()
        {
            using (new MapiTestData())
            {
                var engine = new RedemptionEngine(CultureInfo.InvariantCulture);
                HelperActionResultData reply = null;
                // Starts unsignaled, so WaitOne blocks until the client handler has stored the
                // reply.
                var arrived = new ManualResetEvent(false);
                using (var client = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.MAPIHelperPipe))
                using (var server = new NamedPipeStreamServer(ApplicationConstants.Pipe.Names.MAPIHelperPipe))
                {
                    server.MessageReceived += (sender, args) =>
                    {
                        var request = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                        // Copies the request's action and message id so the client can match the
                        // answer to its request.
                        var result = new HelperActionResultData(request.Action, request.MessageId);
                        result.strValue1 = engine.GetOutlookVersionViaRedemption();
                        result.success = true;
                        ProcessHelper.SendPipeMessage(server, ApplicationConstants.Pipe.Targets.Helper, ApplicationConstants.Pipe.Targets.Client,
                            "HelperActionResultData", result.SerializeToBase64());
                    };
                    client.MessageReceived += (sender, args) =>
                    {
                        var message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                        // Ignores any other message that reaches the client, so only a result sets
                        // the event.
                        if (message.Action == "HelperActionResultData")
                        {
                            reply = message.Data.DeserializeFromBase64<HelperActionResultData>();
                            arrived.Set();
                        }
                    };

                    // Both handlers are attached before this send, so the answer cannot arrive
                    // with nobody listening.
                    var requestId = ProcessHelper.SendPipeMessage(client, ApplicationConstants.Pipe.Targets.Client, ApplicationConstants.Pipe.Targets.Helper,
                        "GetOutlookVersionViaRedemption", "");

                    // A 30-second bound makes a lost reply fail here instead of hanging, and stops
                    // reply being read while still null.
                    Assert.True(arrived.WaitOne(30000));
                    Assert.Equal(requestId, reply.requestMessageId);
                    Assert.Equal("GetOutlookVersionViaRedemption", reply.action);
                    Assert.True(reply.success);
                    Assert.Equal(MapiTestData.OutlookVersion, reply.strValue1);
                }
            }
        }
    }
}
