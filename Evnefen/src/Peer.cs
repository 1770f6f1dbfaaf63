/*
 * Turns incoming frame lists into messages, requests, replies and errors, and sends outgoing ones
 * through sessions that subclasses look up by remote peer. Receive deserializes the header frame
 * and dispatches on its type to one of five handlers. Outgoing requests are tracked by correlation
 * id in a concurrent table of TaskCompletionSource objects, which the reply and error handlers
 * complete. Every wait also races a timeout and the shared disconnecting task. Protocol violations
 * are answered with a Failure message and then passed to HandleFailure, which the subclass
 * implements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Evnefen
{
    /// <summary>Generalized communication node that can send and receive messages.</summary>
    internal abstract class Peer
    {
        /// <summary>[Remote address or id] Notification to currently running async method that this peer is disconnecting.</summary>
        protected TaskCompletionSource<bool> disconnecting = new TaskCompletionSource<bool>();
        /// <summary>
        /// An entry is added before sending and removed by whichever comes first: the reply, an
        /// error, or the requester giving up.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Reply>> requests =
            new ConcurrentDictionary<int, TaskCompletionSource<Reply>>();
        private readonly Dictionary<MessageType, Action<string, MessageHeader, List<byte[]>>> messageHandlers =
            new Dictionary<MessageType, Action<string, MessageHeader, List<byte[]>>>();

        /// <summary>Container for client environment such as serialization providers.</summary>
        protected readonly IEvnefenContainer container;
        /// <summary>
        /// Interlocked.Increment keeps ids unique across threads. The first id is 1, and after
        /// int.MaxValue the next is int.MinValue.
        /// </summary>
        private int NextMessageId => Interlocked.Increment(ref correlationId);
        /// <summary>
        /// This text begins with the CouldNotReply name, which ParseError on the requesting side
        /// matches by prefix.
        /// </summary>
        private static readonly byte[] couldNotReply = $"{RequestResult.CouldNotReply} - disconnected from peer before producing a reply".Bytes();

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private int correlationId;

        /// <summary>Session connection configuration.</summary>
        public ConnectionSettings Settings { get; }

        private class Reply
        {
            /// <summary>
            /// Value is null when the remote peer answered with an Error, and Error holds its text.
            /// </summary>
            public readonly List<byte[]> Value;
            public readonly string Error;

            public Reply(List<byte[]> value, string error = null)
            {
                Value = value;
                Error = error;
            }
        }

        protected Peer(IEvnefenContainer container, ConnectionSettings settings)
        {
            this.container = container;
            Settings = settings;

            messageHandlers[MessageType.Message] = MessageHandler;
            messageHandlers[MessageType.Request] = RequestHandler;
            messageHandlers[MessageType.Reply] = ReplyHandler;
            messageHandlers[MessageType.Error] = ErrorHandler;
            messageHandlers[MessageType.Failure] = FailureHandler;
        }

        public void Receive(string remotePeer, List<byte[]> frames)
        {
            // Pop takes the header frame off the list, and the type handler receives the remaining
            // payload.
            var headerData = frames.Pop();
            MessageHeader header;
            try
            {
                header = container.Serializer.Deserialize<MessageHeader>(headerData);
            }
            catch (Exception e)
            {
                // An unreadable header is a protocol failure. Id 0 is used because no correlation
                // id is known, and the failure flag makes Error end the session after reporting.
                Error(remotePeer, $"Failed to deserialize incoming message header [{headerData.String()}], protocol failure, disconnecting.", 0, e, true);
                return;
            }

            if (header == null || !header.IsValid)
            {
                Error(remotePeer, $"Invalid incoming message header [{headerData.String()}], protocol failure, disconnecting.", 0, null, true);
                return;
            }
            logger.Trace($"[{remotePeer}] Trying to process incoming message: type [{header.Type}], correlationId [{header.Id}], address [{header.Service}].",
                remotePeer);

            messageHandlers[header.Type](remotePeer, header, frames);
        }

        private async void Error(string remotePeer, string message, int id, Exception exception = null, bool failure = false)
        {
            // Failures log at Error, problems carrying an exception at Warn, and the rest at Info.
            var severity = failure ? LogLevel.Error : exception != null ? LogLevel.Warn : LogLevel.Info;

            if (exception == null)
                logger.Log(severity, $"[{remotePeer}] {message}");
            else
            {
                logger.Log(severity, exception, $"[{remotePeer}] {message}");
                // The exception's type and message are added to the text sent back. An
                // AggregateException is flattened first so each inner one is listed; for example,
                // "X" with an inner InvalidOperationException "bad" becomes "X
                // InvalidOperationException: bad".
                if (!(exception is AggregateException aggregate))
                    message += $" {exception.GetType().Name}: {exception.Message}";
                else
                {
                    aggregate = aggregate.Flatten();
                    message = aggregate.InnerExceptions.Aggregate(message,
                        (m, e) => m + $" {e.GetType().Name}: {e.Message}");
                }
            }

            var header = new MessageHeader(failure ? MessageType.Failure : MessageType.Error, id, "");
            // The report is sent before HandleFailure runs, while TryGetSession can still find the
            // session.
            await TrySend(remotePeer, header, message.Bytes()).ConfigureAwait(false);
            if (failure)
                HandleFailure(remotePeer, $"Incoming message violated messaging protocol, ending communication.");
        }

        public void MessageHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            // A plain message never gets a reply; only a failed lookup or deserialization is
            // reported back, as an Error with the message id.
            if (!container.HandlerProvider.TryGetHandler(header.Service, out MessageHandler handler))
            {
                Error(remotePeer, $"Failed to process incoming message, no handler found for address [{header.Service}].", header.Id);
                return;
            }
            var messageBytes = payload.Pop();
            object message;
            try
            {
                message = container.Serializer.Deserialize(messageBytes, handler.DataType);
            }
            catch (Exception exception)
            {
                Error(remotePeer, $"Failed to process incoming message, could not deserialize payload [{messageBytes.String()}] into [{handler.DataType}] datatype required by handler for address [{header.Service}].", header.Id, exception);
                return;
            }

            handler.Handle(message, payload);
        }

        private async void RequestHandler(string remotePeer, MessageHeader requestHeader, List<byte[]> payload)
        {
            if (!container.HandlerProvider.TryGetHandler(requestHeader.Service, out RequestHandler handler))
            {
                Error(remotePeer, $"Failed to process incoming request, no handler found for address [{requestHeader.Service}].", requestHeader.Id);
                return;
            }
            var requestBytes = payload.Pop();
            // request stays null until deserialization succeeds, which lets the catch tell a bad
            // payload from a failing handler.
            object request = null;
            byte[] reply;
            try
            {
                request = container.Serializer.Deserialize(requestBytes, handler.DataType);
                var gettingReply = handler.GetReply(request, payload);
                // Races the handler's reply against disconnecting. When the check returns true,
                // the requester gets the couldNotReply error instead of a reply.
                if (await disconnecting.Task.Before(gettingReply, true).ConfigureAwait(false))
                {
                    logger.Info($"[{remotePeer}] Disconnected from peer before producing a reply for request [{requestHeader.Service}], failing it.");
                    TrySend(remotePeer, new MessageHeader(MessageType.Error, requestHeader.Id, ""), couldNotReply);
                    return;
                }
                // If the handler's task faulted, Result throws an AggregateException, which the
                // catch reports and Error flattens.
                reply = container.Serializer.Serialize(gettingReply.Result);
            }
            catch (Exception exception)
            {
                Error(remotePeer, request == null
                        ? $"Failed to process incoming request, could not deserialize payload [{requestBytes.String()}] into [{handler.DataType}] datatype required by handler for address [{requestHeader.Service}]."
                        : $"Failed to produce a reply for an incoming request addressed to [{requestHeader.Service}].",
                    requestHeader.Id, exception);
                return;
            }

            if (! await TrySend(remotePeer, new MessageHeader(MessageType.Reply, requestHeader.Id, ""), reply).ConfigureAwait(false))
                logger.Info($"[{remotePeer}] Failed to send back a reply for an incoming request addressed to [{requestHeader.Service}].");
        }

        private void ReplyHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            // TryRemove completes each pending request at most once; a duplicate or unknown id is
            // answered with an Error.
            if (requests.TryRemove(header.Id, out var replyTask))
                replyTask.SetResult(new Reply(payload));
            else
                Error(remotePeer, $"A reply to an unknown request id [{header.Id}] received.", header.Id);
        }

        private void ErrorHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            // The first frame is the error text. An unknown id is only logged, so an Error is
            // never answered with another Error.
            if (requests.TryRemove(header.Id, out var replyTask))
                replyTask.SetResult(new Reply(null, payload[0].String()));
            else
                logger.Info($"[{remotePeer}] Received error message from remote peer: [{payload.FrameString()}]");
        }

        protected virtual void FailureHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            logger.Error($"[{remotePeer}] Disconnecting, received failure message from remote peer: [{payload.FrameString()}]");
            HandleFailure(remotePeer, $"Received a failure message from remote peer reporting a violation of messaging protocol, ending session.");
        }


        protected Task<bool> TrySend<TMessage>(string remotePeer, string service, TMessage data)
        {
            // A plain message still uses up a correlation id, though no reply is tracked for it.
            var header = new MessageHeader(MessageType.Message, NextMessageId, service);
            logger.Trace($"[{remotePeer}] Sending a message to service [{service}].");
            return TrySend(remotePeer, header, container.Serializer.Serialize(data));
        }

        private async Task<bool> TrySend(string remotePeer, MessageHeader header, byte[] data)
        {
            ISession previousSession = null;
            // Retries only while TryGetSession returns a different session from the one that just
            // failed. If session A fails and has been replaced by B, B is tried; if B fails and is
            // still current, the loop ends.
            while (TryGetSession(remotePeer, out var session) && session != previousSession)
            {
                if (await session.TrySend(container.Serializer.Serialize(header), data).ConfigureAwait(false))
                    return true;
                previousSession = session;
            }
            logger.Info($"[{remotePeer}] Could not send message to [{header.Service}], peer is not reachable.");
            return false;
        }

        protected async Task<Request<TReply>> TryRequest<TRequest, TReply>(string remotePeer, string service,
            TRequest data, TimeSpan timeoutPeriod)
        {
            // One timeout task covers both sending and waiting for the reply, so timeoutPeriod
            // bounds the whole request.
            var timeout = Task.Delay(timeoutPeriod);
            var requestTask = await TryRequest(remotePeer, service, timeout, container.Serializer.Serialize(data)).ConfigureAwait(false);
            if (requestTask == null) return Request<TReply>.CouldNotSend;

            if (!await GetReply(remotePeer, service, requestTask, timeout).ConfigureAwait(false))
            {
                // The inner TryRequest doesn't return the id, so the pending entry is found by its
                // task and dropped. A late reply then takes the unknown-id path.
                foreach (var pending in requests.Where(r => r.Value.Task == requestTask))
                    requests.TryRemove(pending.Key, out _);
                return Request<TReply>.CouldNotReply;
            }

            var reply = requestTask.Result;
            // Non-empty error text means the remote side answered with Error. Otherwise frame 0 is
            // deserialized as TReply, and a deserialization failure maps to Failed.
            if (!string.IsNullOrEmpty(reply.Error))
                return ParseError<TReply>(remotePeer, service, reply.Error);
            try
            {
                var result = (TReply)container.Serializer.Deserialize(reply.Value[0], typeof(TReply));
                return new Request<TReply>(RequestResult.Succeeded, result);
            }
            catch (Exception e)
            {
                logger.Warn(e, $"[{remotePeer}] Could not deserialize reply [{reply.Value[0].String()}] into[{typeof(TReply)}] datatype required by handler for [{service}].");
                return Request<TReply>.Failed;
            }
        }

        private async Task<Task<Reply>> TryRequest(string remotePeer, string service, Task timeout, params byte[][] data)
        {
            ISession previousSession = null;
            var id = NextMessageId;
            var header = container.Serializer.Serialize(new MessageHeader(MessageType.Request, id, service));
            var request = new TaskCompletionSource<Reply>();
            // The entry is registered before sending so that a reply arriving before the send
            // completes still finds it.
            requests[id] = request;

            while (TryGetSession(remotePeer, out var session) && session != previousSession)
            {
                var sending = session.TrySend(header, data);
                // Sending is also bounded by the shared timeout and by disconnecting. Giving up
                // unregisters the id and returns null, which the caller maps to CouldNotSend.
                if (!await GetReply(remotePeer, service, sending, timeout).ConfigureAwait(false))
                {
                    requests.TryRemove(id, out request);
                    return null;
                }

                // A failed send retries on a newer session, as in TrySend, reusing the same id and
                // entry.
                if (sending.Result)
                    return request.Task;
                previousSession = session;
            }
            logger.Info($"[{remotePeer}] Could not send request to [{service}], peer is not reachable.");
            requests.TryRemove(id, out request);
            return null;
        }

        private async Task<bool> GetReply(string remotePeer, string service, Task request, Task timeout)
        {
            // Returns true whenever the awaited task finishes first, even if it faulted or
            // produced false; callers then inspect its result.
            var completed = await Task.WhenAny(request, timeout, disconnecting.Task).ConfigureAwait(false);
            if (completed == request) return true;

            logger.Info($"[{remotePeer}] Could not execute request for [{service}] before {(completed == timeout ? "timeout" : "disconnecting from peer")}.");
            if (completed == disconnecting.Task)
                await Task.Yield();
            return false;
        }

        private static Request<TReply> ParseError<TReply>(string remotePeer, string service, string error)
        {
            // Matching the couldNotReply prefix turns a remote-side disconnect into CouldNotReply;
            // any other text is returned as Failed with the error attached.
            if (error.StartsWith(RequestResult.CouldNotReply.ToString()))
            {
                logger.Info($"[{remotePeer}] Disconnected from peer before getting a reply for request [{service}], failing it.");
                return Request<TReply>.CouldNotReply;
            }
            logger.Warn($"[{remotePeer}] Request processing failed on remote peer for [{service}], error: {error}");
            return new Request<TReply>(RequestResult.Failed, default(TReply), error);
        }

        /// <summary>Tries to terminate an established session. Partially incoming and processed messages will still be executed.</summary>
        protected abstract void HandleFailure(string remotePeer, string message);

        /// <summary>[Remote address or id] Notifies peer when a session to peer is gone and it should cancel pending requests to it.</summary>
        internal abstract void SessionEnding(string remotePeer, ISession session);

        /// <summary>[Remote address or id] Finds the session that can be used to communicate with remote peer.</summary>
        protected abstract bool TryGetSession(string remotePeer, out ISession session);
    }
}
