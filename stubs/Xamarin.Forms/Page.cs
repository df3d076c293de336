// Stand-in for Xamarin.Forms: Page, ContentPage and INavigation.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
    }

    // NavigationPage が無いときのナビゲーション (積まれたページは無い)
    class NavigationProxy : INavigation
    {
        public void InsertPageBefore(Page page, Page before) => throw new ArgumentException("before must be in the pushed stack of the current context");
        public Task<Page> PopAsync() => Task.FromResult<Page>(null);
    }

    public class Page : VisualElement
    {
        public Thickness Padding { get; set; }
        public INavigation Navigation { get; } = new NavigationProxy();

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var alert = new PendingAlert(this, title, message, accept, cancel);
            Application.AddAlert(alert);
            return alert.Task;
        }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        // 戻るキー (プラットフォームから呼ぶ)
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        internal void SendAppearing() => OnAppearing();
        internal void SendDisappearing() => OnDisappearing();
    }

    public class ContentPage : Page
    {
        View content;

        public View Content { get { return content; } set { content = value; SetChild(value); } }

        public override IEnumerable<Element> LogicalChildren => content == null ? Array.Empty<Element>() : new Element[] { content };
    }
}
