/*
 * Pools arrays of T in size classes that are multiples of a step length, each class backed by a
 * bounded channel of arrays waiting for reuse. Rent picks the class covering the requested length
 * and wraps a pooled or new array in a RentedArray, whose Dispose writes pooled buffers back
 * through Return. Oversized requests, and requests made while a class queue is at capacity, get an
 * exact-length array that is never pooled.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Properties;

namespace AgentModel.Implementations
{
    public sealed class ArrayPoolAgent<T>
    {
        private readonly int _maxQueueCapacity;
        private readonly IAgent<LogMessage> _logAgent;
        private readonly int _initialBufferLength;
        private readonly ImmutableSortedDictionary<int, Channel<T[]>> _buffers;
        private readonly ISyncAgent<LogMessage> _syncLogAgent;

        public ArrayPoolAgent(int maxArrayLength, int maxQueueCapacity, int initialBufferLength = 1024, IAgent<LogMessage> logAgent = null)
        {
            _maxQueueCapacity = maxQueueCapacity;
            _logAgent = logAgent;
            // Rounds the step up to a multiple of 8: 1000 stays 1000, while 1001 becomes 125*8 + 8
            // = 1008.
            _initialBufferLength = (Math.DivRem(initialBufferLength, 8, out var rem) * 8) + (rem != 0 ? 8 : 0);

            // One class per step up to maxArrayLength; for example, max 5000 with step 1024 gives
            // ceil(4.88) = 5 keys (1024, 2048, 3072, 4096 and 5120), each with a channel bounded
            // to maxQueueCapacity.
            _buffers = Enumerable.Range(1, (int)Math.Ceiling((double)maxArrayLength / _initialBufferLength))
               .ToImmutableSortedDictionary(key => _initialBufferLength * key,_ => Channel.CreateBounded<T[]>(maxQueueCapacity));

            // Return is synchronous, so it logs through this sync agent, which forwards each
            // message to the async log agent.
            if (logAgent is not null) 
                _syncLogAgent = Agent.StartSync<LogMessage>(Agent.NameFromType(this), m => _logAgent.Send(m));
        }

        public async Task<RentedArray<T>> Rent(int length, bool isClearBeforeReturn = false)
        {
            if (length > _buffers.Last().Key)
            {
                if (_logAgent is not null)
                    await _logAgent.Send(new LogMessage(string.Format(Resources.ArrayPool_RentedArraySizeMoreMax, length)));

                // False marks the array as not pooled, so its Dispose never calls Return.
                return new RentedArray<T>(new T[length], length, this, false, isClearBeforeReturn);
               
            }

            // Rounds up to the size class, e.g. a length of 1500 with class step 1024 rents a 2048
            // array; Count still reports 1500. A length of 0 takes the smallest class.
            var bufferLength = length % _initialBufferLength == 0 
            ? length == 0 ? _initialBufferLength : length
            : (int)Math.Ceiling((double)length / _initialBufferLength) * _initialBufferLength;

            // bufferLength is always a key here, being a multiple of the step no larger than the
            // biggest key.
            var channel = _buffers[bufferLength];

            if (channel.Reader.TryRead(out var buffer))            
                return new RentedArray<T>(buffer, length, this, isClear: isClearBeforeReturn);


            // A fresh class-sized array is made here; it counts as pooled, so Dispose offers it
            // back to this channel.
            if (channel.Reader.Count < _maxQueueCapacity)            
                return new RentedArray<T>(new T[bufferLength], length, this, isClear: isClearBeforeReturn);

            if (_logAgent is not null)
                await _logAgent.Send(new LogMessage(string.Format(Resources.ArrayPool_InputQueueCountMoreMax, bufferLength)));

            return new RentedArray<T>(new T[length], length, this, false, isClearBeforeReturn);
        }

        internal void Return(RentedArray<T> array)
        {            
            var channel = _buffers[array.Buffer.Length]; 
            // TryWrite fails when the bounded channel already holds maxQueueCapacity arrays or
            // after Stop completed it; the array is then dropped and the failure logged.
            if (!channel.Writer.TryWrite(array.Buffer) && _syncLogAgent is not null)            
                _syncLogAgent.Post(new LogMessage(string.Format(Resources.ArrayPool_CouldNotReturnArrayToPool, array.Buffer.Length, _maxQueueCapacity, channel.Reader.Count)));    
        }

        public StopWaiting Stop()
        {
            foreach (var channel in _buffers.Values)            
                channel.Writer.TryComplete();

            // Callers wait for the sync log agent to stop, or get a finished task when no logging
            // was configured.
            return new StopWaiting(_syncLogAgent?.Stop().CompletionTask ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Count is the length the caller asked for; Buffer can be longer because it is sized to the
    /// class.
    /// </summary>
    public readonly struct RentedArray<T> : IDisposable
    {
        private readonly ArrayPoolAgent<T> _pool;
        private readonly bool _isReturn;
        private readonly bool _isClear;
        public int Count { get; }
        public T[] Buffer { get; }

        internal RentedArray(T[] buffer, int count, ArrayPoolAgent<T> pool, bool isReturn = true, bool isClear =false)
        {   
            _pool = pool;
            _isReturn = isReturn;
            _isClear = isClear;

            Buffer = buffer;
            Count = count;
        }

        public void Dispose()
        {
            if (!_isReturn)
                return;

            // Clearing keeps old elements and the references they hold away from the next renter.
            if (_isClear)
                Array.Clear(Buffer);

            _pool.Return(this);
        }
    }
}
