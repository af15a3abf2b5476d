// Stand-in for Windows' kernel32, holding only the two members psrun calls. A process on Linux
// already writes to the console it was started from, so attaching to it always succeeds.

int AttachConsole(unsigned int dwProcessId)
{
	return 1;
}

int AllocConsole(void)
{
	return 1;
}
