/*
 * Plain stand-in for raphook.dll, the native hook that draws the overlay inside running games.
 * Not part of the product: it draws nothing and only lets Overlay.Install and Uninstall run under
 * Mono, which finds it as libraphook.so beside OverlayWrapper.dll.
 */
int InstallAPPHook(void *form)
{
    return 1;
}

int UninstallAPPHook(void)
{
    return 1;
}
