// Stand-in for UniRx's CompositeDisposable, Disposable and AddTo, handed on to System.Reactive.
using System;

namespace UniRx
{
    public sealed class CompositeDisposable : IDisposable
    {
        private readonly System.Reactive.Disposables.CompositeDisposable _inner = new System.Reactive.Disposables.CompositeDisposable();

        public void Add(IDisposable item)
        {
            _inner.Add(item);
        }

        public void Clear()
        {
            _inner.Clear();
        }

        public void Dispose()
        {
            _inner.Dispose();
        }
    }

    public static class Disposable
    {
        public static readonly IDisposable Empty = System.Reactive.Disposables.Disposable.Empty;
    }

    public static class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, CompositeDisposable container) where T : IDisposable
        {
            container.Add(disposable);
            return disposable;
        }
    }
}
