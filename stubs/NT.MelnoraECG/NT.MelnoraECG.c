/*
 * Stand-in for the ECG patch's native SDK NT.MelnoraECG.dll (the real one can't be had here).
 * It exports the four functions that Melnora_CHE1 declares; licence activation always refuses.
 * gcc builds it into a shared library named NT.MelnoraECG.dll (see tests/NT.Plugins.Melnora.Tests.csproj).
 */
#include <errno.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* These mirror HrvReportConst in src/HrvReport.cs. */
#define HRV_END (HRV_START + 200 * 5)
#define HRV_START 200
#define HRV_INTERVAL (0.0078125 * 200 * 5)
#define HRV_POWER_DATA_LENGTH 1000
#define HRV_RRINTERVAL_LENGTH 154

#define ACTIVATE_REFUSED 1u
#define SEGMENT_MS (5 * 60 * 1000.0)
#define RESAMPLE_HZ 4.0
#define MAX_FREQUENCY 0.5

/* Laid out as the C# struct HrvReport. */
typedef struct
{
    float mean, sdnn, sdann, sdnni, rmssd, pnn50, triangularIndex;
    int intervalStatistics[HRV_RRINTERVAL_LENGTH];
    int intervalLength;
    float tp, vlf, lf, hf, lfNorm, hfNorm, ratioLHF;
    float powerData[HRV_POWER_DATA_LENGTH];
    int powerLength;
} HrvReport;

unsigned int LocalActivate(const char *uniquenessCode)
{
    (void)uniquenessCode;
    return ACTIVATE_REFUSED;
}

unsigned int RemoteActivate(const char *uniquenessCode)
{
    (void)uniquenessCode;
    return ACTIVATE_REFUSED;
}

/* True when directory exists as a directory or could be created, parents included. */
int SetFileStorageDir(const char *directory)
{
    struct stat st;
    char *path, *p;
    int created;

    if (directory == NULL || *directory == '\0')
        return 0;
    path = strdup(directory);
    for (p = path + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = '\0';
            mkdir(path, 0777);
            *p = '/';
        }
    }
    created = mkdir(path, 0777) == 0 || errno == EEXIST;
    free(path);
    return created && stat(directory, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Mean of x[0..n), and its standard deviation (n - 1) in *sd, 0 for one value. */
static double mean_sd(const double *x, int n, double *sd)
{
    double mean = 0, sum = 0;
    int i;

    for (i = 0; i < n; i++)
        mean += x[i];
    mean /= n;
    for (i = 0; i < n; i++)
        sum += (x[i] - mean) * (x[i] - mean);
    *sd = n > 1 ? sqrt(sum / (n - 1)) : 0;
    return mean;
}

/* Adds the mean of one stretch to means and its standard deviation to *sdSum. */
static void add_stretch(const double *x, int n, double *means, int *count, double *sdSum)
{
    double sd;

    means[(*count)++] = mean_sd(x, n, &sd);
    *sdSum += sd;
}

static void time_domain(const double *nn, int n, HrvReport *report)
{
    double *means = malloc(n * sizeof(double));
    double sd, sdSum = 0, t = 0, squares = 0, diff;
    int i, start = 0, stretch = 0, stretches = 0, over50 = 0;

    report->mean = (float)mean_sd(nn, n, &sd);
    report->sdnn = (float)sd;

    /* consecutive 5-minute stretches of NN time: a beat belongs to the stretch its start time falls in */
    for (i = 0; i < n; t += nn[i++])
    {
        if ((int)(t / SEGMENT_MS) != stretch)
        {
            add_stretch(nn + start, i - start, means, &stretches, &sdSum);
            start = i;
            stretch = (int)(t / SEGMENT_MS);
        }
    }
    add_stretch(nn + start, n - start, means, &stretches, &sdSum);
    report->sdnni = (float)(sdSum / stretches);
    mean_sd(means, stretches, &sd);
    report->sdann = (float)sd;
    free(means);

    for (i = 1; i < n; i++)
    {
        diff = nn[i] - nn[i - 1];
        squares += diff * diff;
        over50 += fabs(diff) > 50;
    }
    report->rmssd = (float)sqrt(squares / (n - 1));
    report->pnn50 = (float)(100.0 * over50 / (n - 1));
}

/* NN counts in bins of HRV_INTERVAL ms from HRV_START up to HRV_END, and the triangular index. */
static void histogram(const double *nn, int n, HrvReport *report)
{
    int i, bin, largest = 0;

    report->intervalLength = (int)((HRV_END - HRV_START) / HRV_INTERVAL);
    for (i = 0; i < n; i++)
    {
        if (nn[i] >= HRV_START && nn[i] < HRV_END)
        {
            bin = (int)((nn[i] - HRV_START) / HRV_INTERVAL);
            if (++report->intervalStatistics[bin] > largest)
                largest = report->intervalStatistics[bin];
        }
    }
    report->triangularIndex = largest > 0 ? (float)n / largest : 0;
}

/* Periodogram of the NN series resampled at RESAMPLE_HZ, and its band powers. */
static void spectrum(const double *nn, int n, HrvReport *report)
{
    double *times = malloc(n * sizeof(double));
    double *x, sampleMs = 1000.0 / RESAMPLE_HZ, mean, sd, f, re, im, p;
    double df = MAX_FREQUENCY / (HRV_POWER_DATA_LENGTH - 1), dt = 1.0 / RESAMPLE_HZ;
    int i, j, k, samples;

    times[0] = nn[0];
    for (i = 1; i < n; i++)
        times[i] = times[i - 1] + nn[i];
    samples = (int)((times[n - 1] - times[0]) / sampleMs) + 1;
    x = malloc(samples * sizeof(double));
    for (k = 0, j = 0; k < samples; k++)
    {
        double tk = times[0] + k * sampleMs;
        while (j < n - 2 && times[j + 1] < tk)
            j++;
        x[k] = nn[j] + (nn[j + 1] - nn[j]) * (tk - times[j]) / (times[j + 1] - times[j]);
    }
    mean = mean_sd(x, samples, &sd);
    for (k = 0; k < samples; k++)
        x[k] -= mean;

    report->powerLength = HRV_POWER_DATA_LENGTH;
    for (i = 0; i < HRV_POWER_DATA_LENGTH; i++)
    {
        f = i * df;
        re = im = 0;
        for (k = 0; k < samples; k++)
        {
            re += x[k] * cos(2 * M_PI * f * k * dt);
            im -= x[k] * sin(2 * M_PI * f * k * dt);
        }
        p = 2 * dt * (re * re + im * im) / samples; /* one-sided, ms^2/Hz */
        report->powerData[i] = (float)p;
        if (f < 0.4)
            report->tp += (float)(p * df);
        if (f < 0.04)
            report->vlf += (float)(p * df);
        else if (f < 0.15)
            report->lf += (float)(p * df);
        else if (f < 0.4)
            report->hf += (float)(p * df);
    }
    if (report->tp > report->vlf)
    {
        report->lfNorm = 100 * report->lf / (report->tp - report->vlf);
        report->hfNorm = 100 * report->hf / (report->tp - report->vlf);
    }
    report->ratioLHF = report->hf != 0 ? report->lf / report->hf : 0;
    free(x);
    free(times);
}

/* HRV of the normal beats (beat type 0); false, with the report left alone, under 2 NN or without a report. */
int AnalysisHrv(const short *rrIntervalList, const int *beatTypeList, int size, HrvReport *report)
{
    double *nn;
    int i, n = 0;

    if (report == NULL || size < 2)
        return 0;
    nn = malloc(size * sizeof(double));
    for (i = 0; i < size; i++)
    {
        if (beatTypeList[i] == 0)
            nn[n++] = rrIntervalList[i];
    }
    if (n >= 2)
    {
        memset(report, 0, sizeof(HrvReport));
        time_domain(nn, n, report);
        histogram(nn, n, report);
        spectrum(nn, n, report);
    }
    free(nn);
    return n >= 2;
}
