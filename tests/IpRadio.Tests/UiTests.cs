/*
 * Drives the app's pages in-process, checking login button gating, menu back-navigation, the mute
 * setting's effect on the start page and the license list. The constructor logs in through the
 * fixture and keeps its App. Tests then switch pages with App.SetMainPage and simulate taps by
 * firing a view's first tap recognizer. Since the App and its settings live for the whole process,
 * each test sets its own starting page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xamarin.Forms;
using Xunit;

using IpRadio.Dispatcher;
using IpRadio.Views;

// One App, Application.Current, DependencyService and data folder per process, as on the phone: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IpRadio.Tests
{
    [Collection("App")]
    public class UiTests
    {
        readonly App app;

        public UiTests(AppFixture fixture)
        {
            fixture.LoginAs("radio1", "pass1"); // MainPage はトークンが無ければログイン画面へ移る
            app = fixture.App;
        }

        /// <summary>
        /// Expects the named view to exist and its first gesture recognizer to be a
        /// TapGestureRecognizer, or the test fails with an exception.
        /// </summary>
        static void Tap(Page page, string name)
        {
            var view = page.FindByName<View>(name);
            ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);
        }

        [Fact]
        public void LoginButtonIsUsableOnlyWhenAllThreeFieldsAreFilled()
        {
            var page = new LoginPage();
            var button = page.FindByName<Button>("loginButton");

            page.FindByName<Entry>("serveraddr").Text = "localhost";
            page.FindByName<Entry>("username").Text = "user1";
            // Two of the three fields are filled, so the button still ignores input.
            Assert.True(button.InputTransparent);

            page.FindByName<Entry>("password").Text = "secret";
            Assert.False(button.InputTransparent);

            // Clearing one field blocks the button again, so the check follows every text change.
            page.FindByName<Entry>("username").Text = "";
            Assert.True(button.InputTransparent);
        }

        [Fact]
        public void MenuReturnsToThePageItWasOpenedFrom()
        {
            // Starting on startPage fixes where the final Return tap must lead, whatever page an
            // earlier test left open.
            App.SetMainPage(app.startPage);
            Tap(app.startPage, "ReturnButton");
            Assert.Same(app.menuPage, app.MainPage);

            // Config -> back to the menu keeps the page to return to
            Tap(app.menuPage, "ConfigItem");
            Assert.IsType<ConfigPage>(app.MainPage);
            Tap(app.MainPage, "ReturnButton");
            Assert.Same(app.menuPage, app.MainPage);

            Tap(app.menuPage, "ReturnButton");
            Assert.Same(app.startPage, app.MainPage);
        }

        [Fact]
        public void MuteSwitchOnConfigPageShowsMuteOnMainPage()
        {
            App.SetMainPage(app.startPage);
            Tap(app.startPage, "ReturnButton");
            Tap(app.menuPage, "ConfigItem");
            var config = app.MainPage;

            config.FindByName<Switch>("masterReleaseSw").IsToggled = true;
            Assert.True((bool)App.Settings.Get(CSettings.Name.master_release));
            App.SetMainPage(app.startPage);
            Assert.True(app.startPage.FindByName<Label>("displayMute").IsVisible);

            // The same ConfigPage instance is reused to switch mute back off, leaving
            // master_release false for later tests.
            App.SetMainPage(config);
            config.FindByName<Switch>("masterReleaseSw").IsToggled = false;
            App.SetMainPage(app.startPage);
            Assert.False(app.startPage.FindByName<Label>("displayMute").IsVisible);
        }

        [Fact]
        public void LicensePageListsTheEmbeddedAndroidLicences()
        {
            App.SetMainPage(app.licensePage);
            var titles = app.licensePage.FindByName<StackLayout>("ScrollView1Stack").Children.OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("Newtonsoft.Json.txt", titles);
            Assert.Contains(titles, t => t.Contains("MIT License"));
        }
    }
}
