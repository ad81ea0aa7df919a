/* Stand-in for the driver kit's library "Driver Files\BiInstall64.dll" on a non-Windows host.
 * Under Mono the program reaches only this export before its own NT check refuses /i and /u;
 * the kit's other exports are not stood in for. */

/* This host runs no Windows terminal services. */
int dIsTerminalServicesEnabled(void)
{
    return 0;
}
