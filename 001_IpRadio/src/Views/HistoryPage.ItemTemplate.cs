/*
 * Builds the cell layout for each history entry in code: a colored row holding a vertical stack,
 * whose first child is a horizontal line of three truncating labels and whose second is a tinted
 * icon. Text, icon source and colors are resolved per item from its binding context and from
 * resource keys.
 */
namespace IpRadio.Views {
	using Xamarin.Forms;
	using IpRadio.CustomControl;
	
	
	public partial class HistoryPage : ContentPage {
		
		private object LoadHistoryItemTemplate() {
			var viewCell = new ViewCell();
			
			var stackLayoutItem = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center
			};
			// Dynamic resources re-read the color whenever the resource key's value changes,
			// unlike a one-time lookup.
			stackLayoutItem.SetDynamicResource(VisualElement.BackgroundColorProperty, "CmnBackWhite");
			
			var stackLayoutContent = new StackLayout {
				Orientation = StackOrientation.Vertical,
				Margin = new Thickness(0D, 5D, 0D, 3D)
			};
			
			// The 15-unit left margin insets the three labels together.
			var stackLayoutTexts = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(15D, 0D, 0D, 0D)
			};
			
			// Labels sit side by side, so tail truncation clips long text rather than wrapping.
			var labelCustumSubtitleSub = new CustomLabel {
				LineBreakMode = LineBreakMode.TailTruncation
			};
			labelCustumSubtitleSub.SetBinding(Label.TextProperty, "TimeStr");
			labelCustumSubtitleSub.SetDynamicResource(Label.TextColorProperty, "HistoryDateText");
			stackLayoutTexts.Children.Add(labelCustumSubtitleSub);
			
			var labelCustumSubtitleLarge = new CustomLabel {
				LineBreakMode = LineBreakMode.TailTruncation
			};
			labelCustumSubtitleLarge.SetBinding(Label.TextProperty, "Name");
			labelCustumSubtitleLarge.SetDynamicResource(Label.TextColorProperty, "MenuSettingText");
			stackLayoutTexts.Children.Add(labelCustumSubtitleLarge);
			
			var labelCustumSubtitleSmall = new CustomLabel {
				LineBreakMode = LineBreakMode.TailTruncation
			};
			labelCustumSubtitleSmall.SetBinding(Label.TextProperty, "Message");
			labelCustumSubtitleSmall.SetDynamicResource(Label.TextColorProperty, "MenuSettingText");
			stackLayoutTexts.Children.Add(labelCustumSubtitleSmall);
			
			stackLayoutContent.Children.Add(stackLayoutTexts);
			
			// Added to the vertical stack, so the icon sits below the text line, aligned right
			// with a 15-unit inset.
			var tintImageIconRight = new TintImage {
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Margin = new Thickness(0D, 0D, 15D, 0D)
			};
			tintImageIconRight.SetDynamicResource(TintImage.TintColorProperty, "MainCalltypeIcon");
			tintImageIconRight.SetBinding(Image.SourceProperty, "Iconimage");
			stackLayoutContent.Children.Add(tintImageIconRight);
			
			stackLayoutItem.Children.Add(stackLayoutContent);
			viewCell.View = stackLayoutItem;
			// The method returns the cell as an object.
			return viewCell;
		}
	}
}
