/* Stand-in for Windows Media Foundation (mfplat.dll and its H.264 transforms), built as libmfplat.so.
   Native COM objects: a table of QueryInterface, AddRef, Release, then the methods in the order that
   stubs/MediaFoundation declares them. No H.264 is made: the 'encoder' outputs the NV12 frame it is
   given; the 'decoder' holds one frame back until the next or a drain, then outputs it at the coded
   size, rounded up to 16 as Windows pads 1080 to 1088. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { GUID major, subtype; } TypeInfo;
#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define MF_E_BUFFERTOOSMALL ((HRESULT)0xC00D36B1)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_NOTACCEPTING ((HRESULT)0xC00D36B5)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_BAD_STARTUP_VERSION ((HRESULT)0xC00D36E3)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_TRANSFORM_TYPE_NOT_SET ((HRESULT)0xC00D6D60)
#define MF_E_TRANSFORM_NEED_MORE_INPUT ((HRESULT)0xC00D6D72)
#define FOURCC(x) { x, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } }

static const GUID VIDEO = FOURCC(0x73646976), NV12 = FOURCC(0x3231564e), H264 = FOURCC(0x34363248);
static const GUID MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } };
static const GUID SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } };
static const GUID FRAME_SIZE = { 0x1652c33d, 0xd6b2, 0x4012, { 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d } };
static const GUID FRIENDLY_NAME = { 0x314ffbae, 0x5b41, 0x4c95, { 0x9c, 0x19, 0x4e, 0x7d, 0x58, 0x6f, 0xac, 0xe3 } };
static const GUID VIDEO_DECODER = { 0xd6c02d4b, 0x6833, 0x45b4, { 0x97, 0x1a, 0x05, 0xa4, 0xb0, 0x4b, 0xab, 0x91 } };
static const GUID VIDEO_ENCODER = { 0xf79eac7d, 0xe545, 0x4387, { 0xbd, 0xee, 0xd6, 0x47, 0xd7, 0xbd, 0xe4, 0x2a } };
static int same(const GUID *x, const GUID *y) { return !memcmp(x, y, sizeof(GUID)); }

/* IUnknown, shared by every object: QueryInterface hands back the object itself. */
typedef struct Object { void **table; int refs; void (*destroy)(struct Object *); } Object;
static HRESULT query(Object *o, const GUID *iid, void **out) { __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); *out = o; return S_OK; }
static uint32_t add_ref(Object *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(Object *o) { int refs = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); if (!refs) o->destroy(o); return refs; }
static void destroy(Object *o) { free(o); }
static void *create(size_t size, void **table, void (*free_object)(Object *)) {
 Object *o = calloc(1, size); o->table = table; o->refs = 1; o->destroy = free_object; return o;
}

/* Attribute store: the media types and a transform's attributes (IMFMediaType, IMFAttributes). */
typedef struct { GUID key; int kind; uint64_t value; GUID guid; } Item;
typedef struct { Object o; int count; Item items[16]; } Attributes;
enum { UINT32_KIND = 1, UINT64_KIND, GUID_KIND };
static Item *item(Attributes *a, const GUID *key, int add) {
 for (int i = 0; i < a->count; i++) if (same(&a->items[i].key, key)) return &a->items[i];
 if (!add || a->count == 16) return NULL;
 a->items[a->count].key = *key; return &a->items[a->count++];
}
static HRESULT set(Attributes *a, const GUID *key, int kind, uint64_t value, const GUID *guid) {
 Item *i = item(a, key, 1); if (!i) return E_FAIL;
 i->kind = kind; i->value = value; if (guid) i->guid = *guid; return S_OK;
}
static HRESULT get(Attributes *a, const GUID *key, int kind, Item **out) {
 Item *i = item(a, key, 0); if (!i) return MF_E_ATTRIBUTENOTFOUND;
 if (i->kind != kind) return MF_E_INVALIDTYPE;
 *out = i; return S_OK;
}
static HRESULT SetUINT32(Attributes *a, const GUID *key, uint32_t value) { return set(a, key, UINT32_KIND, value, NULL); }
static HRESULT SetUINT64(Attributes *a, const GUID *key, uint64_t value) { return set(a, key, UINT64_KIND, value, NULL); }
static HRESULT SetGUID(Attributes *a, const GUID *key, const GUID *value) { return set(a, key, GUID_KIND, 0, value); }
static HRESULT GetUINT64(Attributes *a, const GUID *key, uint64_t *value) { Item *i; HRESULT hr = get(a, key, UINT64_KIND, &i); if (!hr) *value = i->value; return hr; }
static HRESULT GetGUID(Attributes *a, const GUID *key, GUID *value) { Item *i; HRESULT hr = get(a, key, GUID_KIND, &i); if (!hr) *value = i->guid; return hr; }
static void *attributes_table[] = { query, add_ref, release, SetUINT32, SetUINT64, SetGUID, GetUINT64, GetGUID };
static Attributes *new_attributes(void) { return create(sizeof(Attributes), attributes_table, destroy); }

/* Memory buffer (IMFMediaBuffer). */
typedef struct { Object o; uint8_t *data; uint32_t max, length; } Buffer;
static HRESULT Lock(Buffer *b, uint8_t **data, uint32_t *max, uint32_t *length) { *data = b->data; *max = b->max; *length = b->length; return S_OK; }
static HRESULT Unlock(Buffer *b) { return S_OK; }
static HRESULT SetCurrentLength(Buffer *b, uint32_t length) { if (length > b->max) return E_INVALIDARG; b->length = length; return S_OK; }
static void destroy_buffer(Object *o) { free(((Buffer *)o)->data); free(o); }
static void *buffer_table[] = { query, add_ref, release, Lock, Unlock, SetCurrentLength };

/* Sample (IMFSample) holding one buffer. */
typedef struct { Object o; Buffer *buffer; int64_t time, duration; } Sample;
static HRESULT SetSampleTime(Sample *s, int64_t time) { s->time = time; return S_OK; }
static HRESULT SetSampleDuration(Sample *s, int64_t duration) { s->duration = duration; return S_OK; }
static HRESULT ConvertToContiguousBuffer(Sample *s, Buffer **out) { if (!s->buffer) return E_FAIL; add_ref(&s->buffer->o); *out = s->buffer; return S_OK; }
static HRESULT AddBuffer(Sample *s, Buffer *b) { if (s->buffer) return E_FAIL; add_ref(&b->o); s->buffer = b; return S_OK; }
static void destroy_sample(Object *o) { Sample *s = (Sample *)o; if (s->buffer) release(&s->buffer->o); free(s); }
static void *sample_table[] = { query, add_ref, release, SetSampleTime, SetSampleDuration, ConvertToContiguousBuffer, AddBuffer };

/* The two transforms (IMFTransform): sizes come from the frame sizes of the types set on them. */
typedef struct { Object o; int decoder, draining; Attributes *attributes; Sample *held[2]; uint32_t in_width, in_height, out_width, out_height; } Transform;
static uint32_t pad16(uint32_t value) { return (value + 15) & ~15u; }
static HRESULT GetOutputStreamInfo(Transform *t, uint32_t id, uint32_t info[3]) {
 if (!t->out_width) return MF_E_TRANSFORM_TYPE_NOT_SET;
 info[0] = 0; info[1] = t->out_width * t->out_height * 3 / 2; info[2] = 0; return S_OK;
}
static HRESULT GetAttributes(Transform *t, Attributes **out) { add_ref(&t->attributes->o); *out = t->attributes; return S_OK; }
/* Only the decoder offers an output type: NV12 at the coded size. */
static HRESULT GetOutputAvailableType(Transform *t, uint32_t id, uint32_t index, Attributes **out) {
 if (!t->decoder || index > 0) return MF_E_NO_MORE_TYPES;
 if (!t->in_width) return MF_E_TRANSFORM_TYPE_NOT_SET;
 Attributes *type = new_attributes();
 SetGUID(type, &MAJOR_TYPE, &VIDEO); SetGUID(type, &SUBTYPE, &NV12);
 SetUINT64(type, &FRAME_SIZE, (uint64_t)pad16(t->in_width) << 32 | pad16(t->in_height));
 *out = type; return S_OK;
}
static HRESULT frame_size(Attributes *type, const GUID *subtype, uint32_t *width, uint32_t *height) {
 Item *major, *sub, *size;
 if (get(type, &MAJOR_TYPE, GUID_KIND, &major) || get(type, &SUBTYPE, GUID_KIND, &sub) || get(type, &FRAME_SIZE, UINT64_KIND, &size)
  || !same(&major->guid, &VIDEO) || !same(&sub->guid, subtype) || !(uint32_t)size->value || !(size->value >> 32)) return MF_E_INVALIDMEDIATYPE;
 *width = size->value >> 32; *height = (uint32_t)size->value; return S_OK;
}
/* Windows' H.264 encoder takes its output type before its input type. */
static HRESULT SetInputType(Transform *t, uint32_t id, Attributes *type, uint32_t flags) {
 if (!t->decoder && !t->out_width) return MF_E_TRANSFORM_TYPE_NOT_SET;
 return frame_size(type, t->decoder ? &H264 : &NV12, &t->in_width, &t->in_height);
}
static HRESULT SetOutputType(Transform *t, uint32_t id, Attributes *type, uint32_t flags) {
 uint32_t width, height; HRESULT hr = frame_size(type, t->decoder ? &NV12 : &H264, &width, &height);
 if (!hr && t->decoder && (width < t->in_width || height < t->in_height)) hr = MF_E_INVALIDMEDIATYPE;
 if (!hr) { t->out_width = width; t->out_height = height; }
 return hr;
}
static HRESULT ProcessMessage(Transform *t, uint32_t message, uintptr_t param) { if (message == 1) t->draining = 1; return S_OK; }
static HRESULT ProcessInput(Transform *t, uint32_t id, Sample *s, uint32_t flags) {
 if (!t->in_width || !t->out_width) return MF_E_TRANSFORM_TYPE_NOT_SET;
 if (t->held[t->decoder]) return MF_E_NOTACCEPTING;
 if (!s->buffer || s->buffer->length != t->in_width * t->in_height * 3 / 2) return E_INVALIDARG;
 add_ref(&s->o); t->held[t->held[0] != NULL] = s; t->draining = 0; return S_OK;
}
typedef struct { uint32_t stream; Sample *sample; uint32_t status; void *events; } OutputBuffer;
/* Copies the held NV12 frame into the output sample, each luma and chroma row at the output width. */
static HRESULT ProcessOutput(Transform *t, uint32_t flags, uint32_t count, OutputBuffer *outputs, uint32_t *status) {
 *status = 0;
 if (!t->held[0] || (t->decoder && !t->held[1] && !t->draining)) return MF_E_TRANSFORM_NEED_MORE_INPUT;
 Buffer *out = outputs[0].sample ? outputs[0].sample->buffer : NULL;
 uint32_t w = t->in_width, h = t->in_height, cw = t->out_width, ch = t->out_height, length = cw * ch * 3 / 2;
 if (!out || out->max < length) return MF_E_BUFFERTOOSMALL;
 const uint8_t *in = t->held[0]->buffer->data;
 memset(out->data, 0, length);
 for (uint32_t y = 0; y < h; y++) memcpy(out->data + y * cw, in + y * w, w);
 for (uint32_t y = 0; y < h / 2; y++) memcpy(out->data + cw * ch + y * cw, in + w * h + y * w, w);
 out->length = length;
 outputs[0].sample->time = t->held[0]->time; outputs[0].sample->duration = t->held[0]->duration;
 release(&t->held[0]->o); t->held[0] = t->held[1]; t->held[1] = NULL; return S_OK;
}
static void destroy_transform(Object *o) { Transform *t = (Transform *)o; release(&t->attributes->o); for (int i = 0; i < 2; i++) if (t->held[i]) release(&t->held[i]->o); free(t); }
static void *transform_table[] = { query, add_ref, release, GetOutputStreamInfo, GetAttributes, GetOutputAvailableType, SetInputType, SetOutputType, ProcessMessage, ProcessInput, ProcessOutput };

/* Activation object (IMFActivate) of one transform. */
typedef struct { Object o; int decoder; } Activate;
static HRESULT GetAllocatedString(Activate *a, const GUID *key, uint16_t **out, uint32_t *length) {
 if (!same(key, &FRIENDLY_NAME)) return MF_E_ATTRIBUTENOTFOUND;
 const char *name = a->decoder ? "H.264 decoder stand-in (NV12 to NV12, 16-aligned)" : "H.264 encoder stand-in (NV12 passed through)";
 size_t n = strlen(name); uint16_t *text = malloc((n + 1) * sizeof(uint16_t));
 for (size_t i = 0; i <= n; i++) text[i] = (uint8_t)name[i];
 *out = text; *length = n; return S_OK;
}
static HRESULT ActivateObject(Activate *a, const GUID *iid, void **out) {
 Transform *t = create(sizeof(Transform), transform_table, destroy_transform);
 t->decoder = a->decoder; t->attributes = new_attributes(); *out = t; return S_OK;
}
static void *activate_table[] = { query, add_ref, release, GetAllocatedString, ActivateObject };

/* mfplat.dll's functions. MFStartup takes the Windows 7 version, 0x00020070, and later ones. */
HRESULT MFStartup(uint32_t version, uint32_t flags) { return version >> 16 == 2 ? S_OK : MF_E_BAD_STARTUP_VERSION; }
HRESULT MFShutdown(void) { return S_OK; }
HRESULT MFCreateMediaType(Attributes **out) { *out = new_attributes(); return S_OK; }
HRESULT MFCreateSample(Sample **out) { *out = create(sizeof(Sample), sample_table, destroy_sample); return S_OK; }
HRESULT MFCreateMemoryBuffer(uint32_t max, Buffer **out) {
 Buffer *b = create(sizeof(Buffer), buffer_table, destroy_buffer);
 b->data = malloc(max ? max : 1); b->max = max; *out = b; return S_OK;
}
static int offers(const TypeInfo *info, const GUID *subtype) { return !info || (same(&info->major, &VIDEO) && same(&info->subtype, subtype)); }
/* Finds the synchronous stand-in decoder (H.264 to NV12) or encoder (NV12 to H.264). */
HRESULT MFTEnumEx(GUID category, uint32_t flags, const TypeInfo *input, const TypeInfo *output, Activate ***activates, uint32_t *count) {
 int decoder = same(&category, &VIDEO_DECODER);
 *activates = NULL; *count = 0;
 if (!(flags & 1) || !(decoder || same(&category, &VIDEO_ENCODER)) || !offers(input, decoder ? &H264 : &NV12) || !offers(output, decoder ? &NV12 : &H264)) return S_OK;
 *activates = malloc(sizeof(Activate *));
 (*activates)[0] = create(sizeof(Activate), activate_table, destroy);
 (*activates)[0]->decoder = decoder; *count = 1; return S_OK;
}
