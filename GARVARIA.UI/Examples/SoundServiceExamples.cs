using GARVARIA.UI.Services;
using System.Threading.Tasks;

namespace GARVARIA.UI.Examples;

/// <summary>
/// Call-site samples for SoundService; each method only forwards to the shared instance.
/// </summary>
public static class SoundServiceExamples
{
    /// <summary>
    /// Example: Play login sound
    /// </summary>
    public static void OnUserLogin()
    {
        SoundService.Instance.PlaySound(SoundType.Login);
    }

    /// <summary>
    /// Example: Play position opened sound
    /// </summary>
    public static async Task OnPositionOpenedAsync()
    {
        // Awaits playback start through the async entry point instead of firing and forgetting.
        await SoundService.Instance.PlaySoundAsync(SoundType.PositionOpen);
    }

    /// <summary>
    /// Example: Play position closed sound
    /// </summary>
    public static void OnPositionClosed()
    {
        SoundService.Instance.PlaySound(SoundType.PositionClose);
    }

    /// <summary>
    /// Example: Play error sound
    /// </summary>
    public static void OnError()
    {
        SoundService.Instance.PlaySound(SoundType.Error);
    }

    /// <summary>
    /// Example: Disable all sounds
    /// </summary>
    public static void DisableSounds()
    {
        // Turns off the global switch; individual PlaySound calls are still made but SoundService
        // decides whether to play.
        SoundService.Instance.IsEnabled = false;
    }

    /// <summary>
    /// Example: Enable all sounds
    /// </summary>
    public static void EnableSounds()
    {
        SoundService.Instance.IsEnabled = true;
    }

    /// <summary>
    /// Example: Use a custom sound file
    /// </summary>
    public static void CustomizeSoundFile()
    {
        // Overrides the file for one sound type only; the path is an avares resource inside the
        // application assembly.
        SoundService.Instance.SetSoundPath(SoundType.Login, 
            Domain.AvaresHelper.Avares("Assets/Sounds/custom_login.wav"));
    }

    /// <summary>
    /// Example: Stop current sound
    /// </summary>
    public static void StopSound()
    {
        // Stops whatever is playing now and leaves the enabled flag unchanged.
        SoundService.Instance.StopCurrentSound();
    }

    /// <summary>
    /// Example: Play success sound
    /// </summary>
    public static void OnOperationSuccess()
    {
        SoundService.Instance.PlaySound(SoundType.Success);
    }

    /// <summary>
    /// Example: Play warning sound
    /// </summary>
    public static void OnWarning()
    {
        SoundService.Instance.PlaySound(SoundType.Warning);
    }
}
