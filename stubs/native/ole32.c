/* Stand-in for the ole32 call the add-in makes (FeatureCache, GeoStreams), written from its
   callers: there are no COM streams here, so creating one fails with E_NOTIMPL and no stream,
   which the callers take as "not kept". */
#include <stddef.h>

int CreateStreamOnHGlobal(void *global, int deleteOnRelease, void **stream)
{
    if (stream) *stream = NULL;
    return (int)0x80004001; /* E_NOTIMPL */
}
