/*
 * Exposes a Settings object together with Load and Save operations for it.
 */
namespace GalbeRia.ServiceInterface.Settings;

public interface ISettings
{
    Settings Settings { get; }
    void Load();
    void Save();
}
