/*
 * STAND-IN: a small replacement for Little CMS 1 (lcms.dll), which no package serves here. It exports
 * the Little CMS 1 functions that 001_part calls, with their version 1 arguments, and hands the work
 * on to Little CMS 2 (liblcms2.so.2), which it opens on first use. Only the gamma table is its own:
 * Little CMS 1's GAMMATABLE, made here and turned into a version 2 tone curve for the gray profile.
 * The build compiles it to liblcms.so beside part.dll (see 001_part/part.csproj).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>

typedef unsigned short WORD;
typedef int LCMSBOOL;
typedef void *cmsHPROFILE;
typedef struct { double x, y, Y; } cmsCIExyY;
typedef struct { unsigned int Crc32; int Type; double Params[10]; } LCMSGAMMAPARAMS;
typedef struct { LCMSGAMMAPARAMS Seed; int nEntries; WORD GammaTable[1]; } GAMMATABLE, *LPGAMMATABLE;

/* A function of Little CMS 2. The library is opened bound to its own symbols first, so that its
 * calls among its functions never reach the version 1 functions of the same names here. */
static void *lcms2(const char *name)
{
	static void *library;
	void *function;
	if (library == NULL && (library = dlopen("liblcms2.so.2", RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND)) == NULL) {
		fprintf(stderr, "lcms stand-in: %s\n", dlerror());
		abort();
	}
	if ((function = dlsym(library, name)) == NULL) {
		fprintf(stderr, "lcms stand-in: %s\n", dlerror());
		abort();
	}
	return function;
}

cmsHPROFILE cmsOpenProfileFromMem(void *MemPtr, unsigned int dwSize)
{
	return ((cmsHPROFILE (*)(const void *, unsigned int))lcms2("cmsOpenProfileFromMem"))(MemPtr, dwSize);
}

cmsHPROFILE cmsCreateLab4Profile(cmsCIExyY *WhitePoint)
{
	return ((cmsHPROFILE (*)(const cmsCIExyY *))lcms2("cmsCreateLab4Profile"))(WhitePoint);
}

cmsCIExyY *cmsD50_xyY(void)
{
	return ((cmsCIExyY *(*)(void))lcms2("cmsD50_xyY"))();
}

/* nEntries values of x^Gamma over 0..1, scaled to 0..65535. */
LPGAMMATABLE cmsBuildGamma(int nEntries, double Gamma)
{
	LPGAMMATABLE table;
	int i;
	if (nEntries < 2 || (table = calloc(1, sizeof(GAMMATABLE) + (nEntries - 1) * sizeof(WORD))) == NULL)
		return NULL;
	table->Seed.Type = 1;
	table->Seed.Params[0] = Gamma;
	table->nEntries = nEntries;
	for (i = 0; i < nEntries; i++)
		table->GammaTable[i] = (WORD)floor(pow((double)i / (nEntries - 1), Gamma) * 65535.0 + 0.5);
	return table;
}

void cmsFreeGamma(LPGAMMATABLE Gamma)
{
	free(Gamma);
}

cmsHPROFILE cmsCreateGrayProfile(cmsCIExyY *WhitePoint, LPGAMMATABLE TransferFunction)
{
	void *curve;
	cmsHPROFILE profile;
	if (TransferFunction == NULL)
		return NULL;
	curve = ((void *(*)(void *, unsigned int, const WORD *))lcms2("cmsBuildTabulatedToneCurve16"))(NULL, TransferFunction->nEntries, TransferFunction->GammaTable);
	if (curve == NULL)
		return NULL;
	profile = ((cmsHPROFILE (*)(const cmsCIExyY *, const void *))lcms2("cmsCreateGrayProfile"))(WhitePoint, curve);
	((void (*)(void *))lcms2("cmsFreeToneCurve"))(curve);
	return profile;
}

unsigned int cmsGetColorSpace(cmsHPROFILE hProfile)
{
	return ((unsigned int (*)(cmsHPROFILE))lcms2("cmsGetColorSpace"))(hProfile);
}

LCMSBOOL cmsCloseProfile(cmsHPROFILE hProfile)
{
	return ((int (*)(cmsHPROFILE))lcms2("cmsCloseProfile"))(hProfile);
}
