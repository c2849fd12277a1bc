/*
 * Stand-in for the vendor's OCR form engine idrcform64.dll, written for this project on
 * Tesseract and Leptonica. It holds only the nine functions that Sample_CS's Main calls.
 *
 * A format file is plain text: line 1 names the reference image of the empty form, relative
 * to the format file's folder; every further line is one field, "x y width height" in that
 * image's pixels.
 */
#include <ctype.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <leptonica/allheaders.h>
#include <tesseract/capi.h>

#define MATCH_THRESH 0.5f /* lowest correlation at which a page matches a format */
#define MIN_SKEW 0.1f     /* smallest skew corrected, in degrees, and least confidence in it, */
#define MIN_SKEW_CONF 3.0f /* as Leptonica's own pixDeskew has them */

static TessBaseAPI *api;
static PIXA *refs;    /* binary reference image of each format */
static BOXAA *fields; /* field rectangles of each format */
static PIX *page;     /* the page being read, 8 bpp */
static BOXA *boxes;   /* fields of the matched format, NULL where none matched */

int IDRCTerminateExtractFields(void);

/* Where the program exits without terminating, Tesseract would report a leak. */
static void terminateAtExit(void)
{
    IDRCTerminateExtractFields();
}

int IDRCInitExtractFields(int size)
{
    setMsgSeverity(L_SEVERITY_NONE);
    api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, NULL, "eng"))
        return 1;
    atexit(terminateAtExit);
    refs = pixaCreate(0);
    fields = boxaaCreate(0);
    return 0;
}

int IDRCAddFormatFile(const char *name)
{
    char line[1024], *dir, *path;
    int x, y, w, h;
    PIX *ref = NULL, *bin;
    BOXA *boxa;
    FILE *fp = fopen(name, "r");

    if (!fp)
        return 1;
    if (fgets(line, sizeof line, fp)) {
        line[strcspn(line, "\r\n")] = '\0';
        splitPathAtDirectory(name, &dir, NULL);
        path = pathJoin(dir, line);
        ref = pixRead(path);
        lept_free(path);
        lept_free(dir);
    }
    if (!ref) {
        fclose(fp);
        return 2;
    }
    boxa = boxaCreate(0);
    while (fscanf(fp, "%d %d %d %d", &x, &y, &w, &h) == 4)
        boxaAddBox(boxa, boxCreate(x, y, w, h), L_INSERT);
    fclose(fp);
    bin = pixConvertTo1(ref, 128);
    pixDestroy(&ref);
    pixaAddPix(refs, bin, L_INSERT);
    boxaaAddBoxa(fields, boxa, L_INSERT);
    return 0;
}

int IDRCGetFormatFilesNumber(void)
{
    return pixaGetCount(refs);
}

int IDRCSetExtractImage(const char *name, int pageNo)
{
    l_int32 format;
    PIX *pix = NULL;

    if (findFileFormat(name, &format))
        return 1;
    if (L_FORMAT_IS_TIFF(format))
        pix = pixReadTiff(name, pageNo - 1);
    else if (pageNo == 1)
        pix = pixRead(name);
    if (!pix)
        return 1;
    pixDestroy(&page);
    page = pixConvertTo8(pix, FALSE);
    pixDestroy(&pix);
    boxaDestroy(&boxes);
    return 0;
}

int IDRCAutoSkewExtractImage(double *angle)
{
    l_float32 found = 0.0f, conf = 0.0f;
    PIX *bin = pixConvertTo1(page, 128), *straight;

    *angle = 0.0;
    if (!pixFindSkew(bin, &found, &conf) && fabsf(found) >= MIN_SKEW && conf >= MIN_SKEW_CONF) {
        straight = pixRotate(page, found * 3.14159265f / 180.0f, L_ROTATE_AREA_MAP,
                             L_BRING_IN_WHITE, 0, 0);
        pixDestroy(&page);
        page = straight;
        *angle = found;
    }
    pixDestroy(&bin);
    return 0;
}

/* Coarse likeness of a page to a reference of its size: 4x reduced, so a shift of a few pixels
   costs little. */
static l_float32 likeness(PIX *pix, PIX *ref)
{
    l_float32 score = 0.0f;
    PIX *bin = pixConvertTo1(pix, 128);
    PIX *small = pixReduceRankBinaryCascade(bin, 1, 1, 0, 0);
    PIX *smallRef = pixReduceRankBinaryCascade(ref, 1, 1, 0, 0);

    pixCorrelationBinary(small, smallRef, &score);
    pixDestroy(&bin);
    pixDestroy(&small);
    pixDestroy(&smallRef);
    return score;
}

int IDRCSetMatchFormatWithRotateImage(int *direct)
{
    int turn, f, matched = -1;
    l_float32 score, best = MATCH_THRESH;
    PIX *turned, *ref, *scaled, *bestPage = NULL;

    *direct = 0;
    for (turn = 0; turn < 4; turn++) {
        turned = pixRotateOrth(page, turn);
        for (f = 0; f < pixaGetCount(refs); f++) {
            ref = pixaGetPix(refs, f, L_CLONE);
            scaled = pixScaleToSize(turned, pixGetWidth(ref), pixGetHeight(ref));
            score = likeness(scaled, ref);
            if (score > best) {
                best = score;
                matched = f;
                *direct = 90 * turn;
                pixDestroy(&bestPage);
                bestPage = pixClone(scaled);
            }
            pixDestroy(&scaled);
            pixDestroy(&ref);
        }
        pixDestroy(&turned);
    }
    if (matched < 0)
        return -1;
    pixDestroy(&page);
    page = bestPage;
    boxes = boxaaGetBoxa(fields, matched, L_CLONE);
    TessBaseAPISetImage2(api, page);
    TessBaseAPISetSourceResolution(api, 300);
    return matched;
}

int IDRCGetExtractFieldsNumber(void)
{
    return boxes ? boxaGetCount(boxes) : 0;
}

int IDRCGetOneExtractFieldText(int num, char *buf, int size)
{
    l_int32 x, y, w, h;
    char *text, *start, *end;
    int ret = 0;

    if (!boxes || boxaGetBoxGeometry(boxes, num, &x, &y, &w, &h))
        return 1;
    TessBaseAPISetRectangle(api, x, y, w, h);
    text = TessBaseAPIGetUTF8Text(api);
    for (start = text; isspace((unsigned char)*start); start++)
        ;
    for (end = start + strlen(start); end > start && isspace((unsigned char)end[-1]); end--)
        ;
    if (end - start < size) {
        memcpy(buf, start, end - start);
        buf[end - start] = '\0';
    } else {
        ret = 2;
    }
    TessDeleteText(text);
    return ret;
}

int IDRCTerminateExtractFields(void)
{
    if (api) {
        TessBaseAPIEnd(api);
        TessBaseAPIDelete(api);
    }
    api = NULL;
    pixaDestroy(&refs);
    boxaaDestroy(&fields);
    pixDestroy(&page);
    boxaDestroy(&boxes);
    return 0;
}
