/* Stand-in for the Windows CE system library coredll.dll: the four functions the acquisition
   program imports. There is no sound device here, so PlaySound and MessageBeep succeed silently;
   there is no device identity, so KernelIoControl always fails. */
int PlaySound(const void *sound, void *module, int flags) { return 1; }
int KernelIoControl(int code, void *in, int in_size, void *out, int out_size, int *returned) { return 0; }
void SystemIdleTimerReset(void) { }
void MessageBeep(unsigned int type) { }
