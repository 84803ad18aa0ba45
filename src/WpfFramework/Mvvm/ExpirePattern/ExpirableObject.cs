/*
 * Base for view-model objects whose expired state is set once. The first call to
 * ISupportExpire.Expire sets HasExpired, runs the subclass hook OnExpired, raises Expired, then
 * announces the HasExpired change. Later calls do nothing.
 */
namespace WpfFramework.Mvvm.ExpirePattern
{
    internal abstract class ExpirableObject : ObservableObject, INotifyExpired, ISupportExpire
    {
        protected ExpirableObject() : base() { }

        public event ExpiredEventHandler? Expired;

        public bool HasExpired { get; private set; }

        void ISupportExpire.Expire()
        {
            if (!HasExpired)
            {
                HasExpired = true;
                OnExpired();
                Expired?.Invoke(this, new ExpiredEventArgs(this));
                RaisePropertyChanged(nameof(HasExpired));
            }
        }

        protected abstract void OnExpired();
    }
}
