// BentoForm.TabMenu.cs opens this namespace (using BentoBox.Accessibility). Nothing the files call is
// declared in it: the UI Automation address-bar read (ReadAddressBar) lives in BentoForm.Browsers.cs.
namespace BentoBox.Accessibility
{
}
