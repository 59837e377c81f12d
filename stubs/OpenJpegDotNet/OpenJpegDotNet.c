/*
 * Stand-in for the native OpenJpegDotNet library, which can't be had here. It holds only the five
 * exports that OpenJpeg.cs binds and hands the JPEG2000 work to libopenjp2. DecodeImage decodes the
 * J2K codestream in EncodedData into Components planes of Width * Height bytes, back to back from
 * DecodedData, each scaled to 8 bits.
 */
#include <openjpeg-2.5/openjpeg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Matches MarshalledImage in MarshalledImage.cs. */
typedef struct
{
    uint8_t *EncodedData;
    int32_t EncodedLength;
    uint8_t *DecodedData;
    int32_t Width;
    int32_t Height;
    int32_t Components;
} MarshalledImage;

typedef struct
{
    const uint8_t *data;
    size_t size, position;
} Source;

static OPJ_SIZE_T ReadSource(void *buffer, OPJ_SIZE_T count, void *user)
{
    Source *source = user;
    if (source->position >= source->size) return (OPJ_SIZE_T)-1;
    if (count > source->size - source->position) count = source->size - source->position;
    memcpy(buffer, source->data + source->position, count);
    source->position += count;
    return count;
}

static OPJ_OFF_T SkipSource(OPJ_OFF_T count, void *user)
{
    Source *source = user;
    if (count < 0 || (size_t)count > source->size - source->position) return -1;
    source->position += (size_t)count;
    return count;
}

static OPJ_BOOL SeekSource(OPJ_OFF_T position, void *user)
{
    Source *source = user;
    if (position < 0 || (size_t)position > source->size) return OPJ_FALSE;
    source->position = (size_t)position;
    return OPJ_TRUE;
}

void Initialize(void) {}

void Shutdown(void) {}

bool AllocEncoded(MarshalledImage *image, uint32_t size)
{
    image->EncodedData = malloc(size);
    image->EncodedLength = (int32_t)size;
    return image->EncodedData != NULL;
}

void Free(MarshalledImage *image)
{
    free(image->EncodedData);
    free(image->DecodedData);
    image->EncodedData = NULL;
    image->DecodedData = NULL;
}

/* Copies each component into its own 8-bit plane; false when the components differ in size. */
static bool CopyPlanes(MarshalledImage *image, const opj_image_t *decoded)
{
    if (decoded->numcomps < 1) return false;
    uint32_t width = decoded->comps[0].w, height = decoded->comps[0].h;
    for (uint32_t c = 0; c < decoded->numcomps; c++)
    {
        const opj_image_comp_t *comp = &decoded->comps[c];
        if (comp->w != width || comp->h != height || comp->data == NULL || comp->prec < 1 || comp->prec > 31) return false;
    }
    size_t count = (size_t)width * height;
    image->DecodedData = malloc(count * decoded->numcomps);
    if (image->DecodedData == NULL) return false;
    for (uint32_t c = 0; c < decoded->numcomps; c++)
    {
        const opj_image_comp_t *comp = &decoded->comps[c];
        int64_t offset = comp->sgnd ? (int64_t)1 << (comp->prec - 1) : 0, max = ((int64_t)1 << comp->prec) - 1;
        uint8_t *plane = image->DecodedData + c * count;
        for (size_t i = 0; i < count; i++)
        {
            int64_t value = comp->data[i] + offset;
            value = value < 0 ? 0 : value > max ? max : value;
            plane[i] = (uint8_t)((value * 255 + max / 2) / max);
        }
    }
    image->Width = (int32_t)width;
    image->Height = (int32_t)height;
    image->Components = (int32_t)decoded->numcomps;
    return true;
}

bool DecodeImage(MarshalledImage *image)
{
    if (image->EncodedData == NULL || image->EncodedLength <= 0) return false;
    Source source = { image->EncodedData, (size_t)image->EncodedLength, 0 };
    opj_stream_t *stream = opj_stream_default_create(OPJ_TRUE);
    opj_stream_set_user_data(stream, &source, NULL);
    opj_stream_set_user_data_length(stream, source.size);
    opj_stream_set_read_function(stream, ReadSource);
    opj_stream_set_skip_function(stream, SkipSource);
    opj_stream_set_seek_function(stream, SeekSource);
    opj_codec_t *codec = opj_create_decompress(OPJ_CODEC_J2K);
    opj_dparameters_t parameters;
    opj_set_default_decoder_parameters(&parameters);
    opj_image_t *decoded = NULL;
    bool ok = opj_setup_decoder(codec, &parameters)
        && opj_read_header(stream, codec, &decoded)
        && opj_decode(codec, stream, decoded)
        && opj_end_decompress(codec, stream)
        && CopyPlanes(image, decoded);
    opj_image_destroy(decoded);
    opj_destroy_codec(codec);
    opj_stream_destroy(stream);
    return ok;
}
