/*
 * Stand-in for the project's native Media Foundation module (taltavel-mf-encoder.dll), whose
 * Windows H.264 encoder is not available here. It is not an H.264 encoder: it checks its inputs as
 * the module does and emits length-prefixed (AVCC) NAL units whose size follows the bitrate budget
 * and whose bytes are sampled from the NV12 input, so the agent's pipeline runs end to end.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport)
#define S_OK 0
#define E_NOTIMPL ((int)0x80004001)
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)
#define E_NOT_SUFFICIENT_BUFFER ((int)0x8007007A)

typedef struct {
    uint32_t width, height, fps, bitrate;
    uint64_t frames;
    uint8_t *previous; /* the last input, to size delta frames by how much changed */
} encoder;

EXPORT int taltavel_mf_create(uint32_t width, uint32_t height, uint32_t fps, uint32_t bitrate, encoder **out)
{
    if (!out || width == 0 || height == 0 || (width & 1) || (height & 1) || fps == 0 || bitrate == 0)
        return E_INVALIDARG;
    encoder *e = calloc(1, sizeof *e);
    if (!e) return E_OUTOFMEMORY;
    e->previous = calloc((size_t)width * height * 3 / 2, 1);
    if (!e->previous) { free(e); return E_OUTOFMEMORY; }
    e->width = width; e->height = height; e->fps = fps; e->bitrate = bitrate;
    *out = e;
    return S_OK;
}

EXPORT int taltavel_mf_encode(encoder *e, const uint8_t *input, uint32_t input_size, int64_t timestamp,
                              int force_keyframe, uint8_t *output, uint32_t capacity, uint32_t *output_size, int *keyframe)
{
    (void)timestamp;
    if (!e || !input || !output || !output_size || !keyframe) return E_INVALIDARG;
    size_t expected = (size_t)e->width * e->height * 3 / 2;
    if (input_size != expected) return E_INVALIDARG;
    int key = force_keyframe || e->frames == 0;
    /* One frame's share of the bitrate, in bytes. */
    size_t budget = e->bitrate / 8 / e->fps;
    if (budget < 32) budget = 32;
    size_t nal = budget;
    if (!key) {
        /* A delta frame costs what changed: count sampled luma bytes that moved. */
        size_t changed = 0, samples = 0;
        for (size_t i = 0; i < (size_t)e->width * e->height; i += 97, samples++)
            if (input[i] != e->previous[i]) changed++;
        nal = 16 + (budget - 16) * changed / (samples ? samples : 1);
    }
    if (capacity < 4 + nal) return E_NOT_SUFFICIENT_BUFFER;
    output[0] = (uint8_t)(nal >> 24); output[1] = (uint8_t)(nal >> 16);
    output[2] = (uint8_t)(nal >> 8); output[3] = (uint8_t)nal;
    output[4] = key ? 0x65 : 0x41; /* nal_ref_idc 3; type 5 (IDR) or 1 (non-IDR slice) */
    for (size_t i = 1; i < nal; i++) {
        uint8_t b = input[(i * 7919) % input_size];
        output[4 + i] = b ? b : 1; /* no zero bytes, so no start code can appear inside */
    }
    memcpy(e->previous, input, expected);
    e->frames++;
    *output_size = (uint32_t)(4 + nal);
    *keyframe = key;
    return S_OK;
}

EXPORT int taltavel_mf_set_bitrate(encoder *e, uint32_t bitrate)
{
    if (!e || bitrate == 0) return E_INVALIDARG;
    e->bitrate = bitrate;
    return S_OK;
}

/* Reading a Direct3D surface needs Direct3D, which this machine does not have. */
EXPORT int taltavel_d3d11_read_bgra(void *surface, uint8_t *output, uint32_t capacity, uint32_t *width,
                                    uint32_t *height, uint32_t *stride, uint32_t *output_size)
{
    (void)surface; (void)output; (void)capacity; (void)width; (void)height; (void)stride; (void)output_size;
    return E_NOTIMPL;
}

EXPORT void taltavel_mf_destroy(encoder *e)
{
    if (!e) return;
    free(e->previous);
    free(e);
}
