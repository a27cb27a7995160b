// Stand-in for UniRx (not served by any registry here): the operators the game calls, handed on
// to System.Reactive. EveryUpdate is the engine's frame tick, here a steady interval of one frame.
using System;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    public static class Observable
    {
        private static readonly TimeSpan _frame = TimeSpan.FromMilliseconds(16);

        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return Rx.Create(subscribe);
        }

        public static IObservable<long> Timer(TimeSpan dueTime)
        {
            return Rx.Timer(dueTime);
        }

        public static IObservable<T> Repeat<T>(this IObservable<T> source)
        {
            return Rx.Repeat(source);
        }

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate)
        {
            return Rx.Where(source, predicate);
        }

        public static IObservable<T> Take<T>(this IObservable<T> source, int count)
        {
            return Rx.Take(source, count);
        }

        /// <summary>
        /// Ticks on a pool thread, not Unity's main-thread frames.
        /// </summary>
        public static IObservable<long> EveryUpdate()
        {
            return Rx.Interval(_frame);
        }
    }
}
