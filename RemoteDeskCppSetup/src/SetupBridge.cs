/*
 * Exposes four setup-form actions to script through COM automation dispatch; each call forwards
 * directly to the SetupForm given at construction, and the bridge holds no other state.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RemoteDeskCppSetup {
[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
public sealed class SetupBridge {
 readonly SetupForm _form;
 internal SetupBridge(SetupForm form){_form=form;}
 public void BrowseDestination() => _form.BrowseDestination();
 public void CancelSetup() => _form.CancelSetup();
 public void FinishSetup() => _form.FinishSetup();
 public void StartInstall(string folder, bool desktopShortcut, bool launchAfter, bool bootAccess) => _form.StartInstall(folder, desktopShortcut, launchAfter, bootAccess);
}
}
