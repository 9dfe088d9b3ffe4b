using System.Linq;


namespace Dravevik
{
	/// <summary>
	/// Constants within the application.
	/// </summary>
	public static class Constants
	{
		/// <summary>
		/// Xamarin Insights API Key.
		/// </summary>
		public const string XamarinInsightsAPIToken = "YOUR_XAMARIN_INSIGHTS_API_KEY";

		/// <summary>
		/// Facebook Messenger Application Id.
		/// </summary>
		public const string FacebookMessengerApplicationId = "YOUR_FACEBOOK_APP_ID";

		// Mixpanel API Key. 
		public const string MixpanelAPIToken = "YOUR_MIXPANEL_API_TOKEN";
		public const string MixpanelPushNotificationSenderId = "YOUR_PUSH_SENDER_ID";

		/// <summary>
		/// Minimum permitted sentence length.
		/// </summary>
		public const int SentenceMinimumLength = 2;

		/// <summary>
		/// Maximum permitted sentence length.
		/// </summary>
		public const int SentenceMaximumLength = 300;

		/// <summary>
		/// Maximum word count.
		/// </summary>
		public const int SentenceMaximumWords = 40;

		/// <summary>
		/// Maximum word length (in characters).
		/// </summary>
		public const int SentenceMaximumWordLength = 30;

		/// <summary>
		/// Width of video being rendered.
		/// </summary>
		public const int RenderResolutionWidth = 480;

		/// <summary>
		/// Height of the video being rendered.
		/// </summary>
		public const int RenderResolutionHeight = 270;

		/// <summary>
		/// Size of very long words.
		/// </summary>
		public const int WordVeryLong = 22;

		/// <summary>
		/// Size of medium words.
		/// </summary>
		public const int WordLong = 18;

		/// <summary>
		/// Font size for average words.
		/// </summary>
		public const int WordMedium = 15;

		// Location for rendering text in the iphone.
		public const int RenderTextYLocation = 65;

		// The minimum age that clients must be to signup.
		public const int RegisterMinimumAge = 12;

        // Minimum amount free storage required.
        public const long StorageRequired = 104857600;

		public const string DatabaseName = "dravevik.db";

		public const string APIContentType = "application/json";

		// Thread and cache limits
		public static readonly string[] GalleryMediaImageExtensions = { };
		public static readonly string[] GalleryMediaVideoExtensions = { "mp4", "webm" };
		/// <summary>
		/// Static fields initialise in textual order, so this line must stay below both arrays it
		/// reads. Moved above them, it would call Union on null and the type initialiser would
		/// throw. Union also drops duplicates, so with no image extensions this holds only "mp4"
		/// and "webm".
		/// </summary>
		public static readonly string[] GalleryMediaExtensions = GalleryMediaImageExtensions.Union(GalleryMediaVideoExtensions).ToArray();
		public const int MaximumParallelThreadsParsingSentence = 10;
		public const int MaximumParallelThreadsFetchMoreClips = 2;
		public const string SchemeHostname = "dravevik-messenger";
		public const int MaximumParallelThreadsBackgroundImage = 4;
	}
}
