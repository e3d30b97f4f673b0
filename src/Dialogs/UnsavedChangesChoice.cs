/*
 * Three answers to an unsaved-changes prompt; a default value is Save.
 */
namespace Corkboard.Dialogs;

public enum UnsavedChangesChoice
{
    Save = 0,
    DontSave = 1,
    Cancel = 2,
}
