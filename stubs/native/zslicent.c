/* Stand-in for the maker's zslicent slicing library, which can't be had: only the functions the
 * code calls. */
static int abort_flag;

void zsliceAbortAPI(int abort) { abort_flag = abort; }
