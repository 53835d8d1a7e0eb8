/* Stand-in for the maker's SupportGeneration library, which can't be had: only the functions the
 * code calls. */
#include <stdbool.h>

static bool ctl2odf_abort, gendefaults_abort;

void AbortCtl2odf(bool abort) { ctl2odf_abort = abort; }
void AbortGenDefaults(bool abort) { gendefaults_abort = abort; }
