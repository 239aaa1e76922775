/*
 * Ways the program runs; GetStatus sends the chosen name as mode.
 */
namespace LORVOTRA
{
    public enum RunMode
    {
        WindowsForm,
        WindowsInteract,
        WindowsTaskSchedule,
        WindowsService
    }
}
