/*
 * Serves version 4 theme requests for one tenant by validating the request and handing the work to
 * an injected theme repository. Delete removes the tenant's theme, and get maps the stored theme
 * and its images into a response. Save builds a theme with images from the request and stores it.
 * Each method rejects a null message or a blank tenant ID before it touches the repository.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

/// <summary> 
///  Theme API version 4 handler implementation Class 
/// </summary> 

public class ThemeApiHandlerV4 : IThemeApiHandlerV4
{

	/// <summary>
	/// The only dependency; set once in the constructor and used by every method.
	/// </summary>
	private IThemeRepository _themeRepository;

	public ThemeApiHandlerV4(IThemeRepository repository)
	{
		_themeRepository = repository;
	}

	/// <summary>
	/// Async Task ThemeDelete
	/// </summary>
	public async Task ThemeDelete(ThemeDeleteRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));

		// Whitespace-only IDs such as "  " are rejected too, with an ArgumentNullException naming
		// message.TenantId.
		if (string.IsNullOrWhiteSpace(message.TenantId))
		{
			throw new ArgumentNullException("message.TenantId");
		}

		// Call the database repository.

		await _themeRepository.DeleteTheme(message?.TenantId);
	}

	/// <summary>
	/// Async Task ThemeGet
	/// </summary>

	public async Task<ThemeGetResponseV4> ThemeGet(ThemeGetRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));

		if (string.IsNullOrWhiteSpace(message.TenantId))
		{
			throw new ArgumentNullException("message.TenantId");
		}
		// A null result means the tenant has no theme and leads to the exception below.
		QuickConnectThemeWithImages foundTheme = await _themeRepository.FetchByTenantIdWithImages(message?.TenantId);

		if (foundTheme is not null)
		{
			return new ThemeGetResponseV4
			{
				TenantId = foundTheme.TenantId,
				AccentColor = foundTheme.AccentColor,
				BackgroundColor = foundTheme.BackgroundColor,
				CreatedAt = foundTheme.CreatedAt,
				CreatedBy = foundTheme.CreatedBy,
				FontColor = foundTheme.FontColor,
				Logo = foundTheme.Logo,
				OriginalImage = foundTheme.OriginalImage,
				ShowConnectingDialog = foundTheme.ShowConnectingDialog,
				SplashScreen = foundTheme.SplashScreen,
				Suffix = foundTheme.Suffix,
				UpdatedAt = foundTheme.UpdatedAt,
			};
		}
		// A missing theme is reported as FileNotFoundException rather than as a null response.
		throw new FileNotFoundException($"Theme not found for tenant '{message.TenantId}'");
	}

	/// <summary>
	/// Async Task ThemeSave
	/// </summary>
	public async Task ThemeSave(ThemeSaveRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));

		if (string.IsNullOrWhiteSpace(message.TenantId))
		{
			throw new ArgumentNullException("message.TenantId");
		}

		// Only the listed request fields are copied; CreatedAt and UpdatedAt are not set here.
		QuickConnectThemeWithImages newTheme = new()
		{
			AccentColor = message.AccentColor,
			BackgroundColor = message.BackgroundColor,
			CreatedBy = message.CreatedBy,
			FontColor = message.FontColor,
			Logo = message.Logo,
			OriginalImage = message.OriginalImage,
			ShowConnectingDialog = message.ShowConnectingDialog,
			SplashScreen = message.SplashScreen,
			Suffix = message.Suffix,
			TenantId = message.TenantId
		};

		// Call the database repository.

		await _themeRepository.SaveThemeWithImages(newTheme);
	}
}
