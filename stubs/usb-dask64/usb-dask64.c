/*
 * Stand-in for the UD-DASK library (usb-dask64.dll) and the USB card behind it, which do not
 * exist here. It is built into libusb-dask64.so, which Mono loads for "usb-dask64.dll", and
 * simulates one card at board number 0 from a file of input voltages.
 *
 * The file is named by the environment variable USB61901_STUB_INPUT: line k holds the voltages
 * of channel k, one per scan, played in turn and repeated. A channel with no line reads 0 V.
 * The file is read when an acquisition or a single read starts. Scans come at
 * 80 MHz / scanInterval, worked out from the monotonic clock whenever the card is polled.
 * Triggers fire at once; the delay and the external clock are accepted and not simulated.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define CHANNEL_COUNT 16
#define TIMEBASE_HZ 80e6
#define RETRIGGER_BIT 512

#define ERROR_INVALID_CARD (-201)
#define ERROR_INVALID_PARAMETER (-202)
#define ERROR_INPUT_FILE (-203)
#define ERROR_NOT_READY (-204)
#define ASYNCHRONOUS_MODE 2

typedef unsigned short U16;
typedef unsigned int U32;
typedef unsigned char U8;

/* The voltages of each channel, from the input file. */
static double *input[CHANNEL_COUNT];
static size_t inputLength[CHANNEL_COUNT];

/* The settings the card was given. */
static U32 scanInterval;
static U16 triggerControl;
static U32 retriggerCount;
static int doubleBufferMode;

/* The acquisition under way. */
static int running;
static U16 channelCount;
static U16 channels[CHANNEL_COUNT];
static U16 ranges[CHANNEL_COUNT];
static short *buffer;
static U32 readCount;
static double startTime;
static size_t blocksDone;
static size_t samplesFilled;
static U32 lastTaken;

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

/* The full scale of a range code in volts, or 0 for a code the card does not have. */
static double fullScale(U16 range)
{
	switch (range) {
	case 1: return 10;
	case 23: return 2;
	case 10: return 1;
	case 25: return 0.2;
	default: return 0;
	}
}

static short toCode(double volts, double scale)
{
	double code = round(volts / scale * 32768);
	return (short) (code > 32767 ? 32767 : code < -32768 ? -32768 : code);
}

static int loadInput(void)
{
	const char *path = getenv("USB61901_STUB_INPUT");
	FILE *file;
	char *line = NULL;
	size_t size = 0;
	int k;
	for (k = 0; k < CHANNEL_COUNT; k++) {
		free(input[k]);
		input[k] = NULL;
		inputLength[k] = 0;
	}
	if (path == NULL || *path == '\0')
		return 0;
	if ((file = fopen(path, "r")) == NULL)
		return ERROR_INPUT_FILE;
	for (k = 0; k < CHANNEL_COUNT && getline(&line, &size, file) != -1; k++) {
		char *p = line, *end;
		size_t capacity = 0;
		for (double v = strtod(p, &end); end != p; v = strtod(p = end, &end)) {
			if (inputLength[k] == capacity)
				input[k] = realloc(input[k], (capacity = capacity * 2 + 64) * sizeof(double));
			input[k][inputLength[k]++] = v;
		}
	}
	free(line);
	fclose(file);
	return 0;
}

static double inputVoltage(U16 channel, size_t scan)
{
	return inputLength[channel] ? input[channel][scan % inputLength[channel]] : 0;
}

/* Sample k of the acquisition, interleaved by scan in the order of the channels. */
static short sampleAt(size_t k)
{
	size_t i = k % channelCount;
	return toCode(inputVoltage(channels[i], k / channelCount), fullScale(ranges[i]));
}

static int checkChannels(U16 count, const U16 *chans, const U16 *adRanges)
{
	if (count < 1 || count > CHANNEL_COUNT)
		return ERROR_INVALID_PARAMETER;
	for (int i = 0; i < count; i++)
		if (chans[i] >= CHANNEL_COUNT || fullScale(adRanges[i]) == 0)
			return ERROR_INVALID_PARAMETER;
	return 0;
}

static int retriggering(void)
{
	return (triggerControl & RETRIGGER_BIT) && retriggerCount > 0;
}

/* The samples taken so far; a single buffer stops when full, a double buffer runs on. */
static size_t samplesTaken(void)
{
	size_t taken;
	if (!running)
		return lastTaken;
	taken = (size_t) ((now() - startTime) * TIMEBASE_HZ / scanInterval) * channelCount;
	if (!doubleBufferMode) {
		size_t total = (size_t) readCount * (retriggering() ? retriggerCount : 1);
		taken = taken < total ? taken : total;
		for (; samplesFilled < taken; samplesFilled++)
			buffer[samplesFilled] = sampleAt(samplesFilled);
	}
	return lastTaken = (U32) taken;
}

/* Whether the next double-buffer half is complete. */
static U8 halfReady(void)
{
	return running && samplesTaken() >= (blocksDone + 1) * (readCount / 2);
}

short UD_Register_Card(U16 cardType, U16 cardNum)
{
	(void) cardType;
	return cardNum == 0 ? 0 : ERROR_INVALID_CARD;
}

short UD_AI_1902_Config(U16 card, U16 configCtrl, U16 trigCtrl, U32 trigLevel, U32 reTriggerCount,
	U32 delayCount)
{
	(void) configCtrl, (void) trigLevel, (void) delayCount;
	if (card != 0)
		return ERROR_INVALID_CARD;
	triggerControl = trigCtrl;
	retriggerCount = reTriggerCount;
	return 0;
}

short UD_AI_1902_CounterInterval(U16 card, U32 scanIntrv, U32 sampIntrv)
{
	(void) sampIntrv;
	if (card != 0)
		return ERROR_INVALID_CARD;
	if (scanIntrv == 0)
		return ERROR_INVALID_PARAMETER;
	scanInterval = scanIntrv;
	return 0;
}

short UD_AI_AsyncDblBufferMode(U16 card, int enable)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	doubleBufferMode = enable != 0;
	return 0;
}

short UD_AI_ContReadMultiChannels(U16 card, U16 numChans, U16 *chans, U16 *adRanges, short *buf,
	U32 readCnt, double sampleRate, U16 syncMode)
{
	int ret;
	(void) sampleRate;
	if (card != 0)
		return ERROR_INVALID_CARD;
	if ((ret = checkChannels(numChans, chans, adRanges)) < 0)
		return ret;
	if (readCnt == 0 || buf == NULL || scanInterval == 0 || syncMode != ASYNCHRONOUS_MODE)
		return ERROR_INVALID_PARAMETER;
	if ((ret = loadInput()) < 0)
		return ret;
	channelCount = numChans;
	memcpy(channels, chans, numChans * sizeof(U16));
	memcpy(ranges, adRanges, numChans * sizeof(U16));
	buffer = buf;
	readCount = readCnt;
	blocksDone = samplesFilled = lastTaken = 0;
	startTime = now();
	running = 1;
	return 0;
}

short UD_AI_AsyncCheck(U16 card, U8 *stopped, U32 *accessCnt)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	*accessCnt = (U32) samplesTaken();
	*stopped = !running || (!doubleBufferMode && *accessCnt >= readCount);
	return 0;
}

short UD_AI_AsyncClear(U16 card, U32 *accessCnt)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	*accessCnt = (U32) samplesTaken();
	running = 0;
	return 0;
}

short UD_AI_AsyncDblBufferHalfReady(U16 card, U8 *halfReadyFlag, U8 *stopFlag)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	*halfReadyFlag = halfReady();
	*stopFlag = !running;
	return 0;
}

short UD_AI_AsyncDblBufferTransfer(U16 card, short *buf)
{
	size_t half = readCount / 2;
	if (card != 0)
		return ERROR_INVALID_CARD;
	if (!halfReady())
		return ERROR_NOT_READY;
	for (size_t i = 0; i < half; i++)
		buf[i] = sampleAt(blocksDone * half + i);
	blocksDone++;
	return 0;
}

short UD_AI_AsyncReTrigNextReady(U16 card, U8 *ready, U8 *stopFlag, U32 *trigCnt)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	*trigCnt = (U32) samplesTaken();
	if (doubleBufferMode) {
		*ready = halfReady();
		*stopFlag = !running;
		return 0;
	}
	/* Ready once for each trigger whose block is complete. */
	*ready = running && *trigCnt >= (blocksDone + 1) * readCount;
	blocksDone += *ready;
	*stopFlag = !running || *trigCnt >= (size_t) readCount * retriggerCount;
	return 0;
}

short UD_AI_AsyncBufferTransfer(U16 card, short *buf, U32 offset, U32 count)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	if ((size_t) offset + count > samplesTaken())
		return ERROR_NOT_READY;
	for (size_t k = offset; k < (size_t) offset + count; k++)
		buf[k] = sampleAt(k);
	return 0;
}

short UD_AI_ReadMultiChannels(U16 card, U16 numChans, U16 *chans, U16 *adRanges, U16 *values)
{
	int ret;
	if (card != 0)
		return ERROR_INVALID_CARD;
	if ((ret = checkChannels(numChans, chans, adRanges)) < 0 || (ret = loadInput()) < 0)
		return ret;
	for (int i = 0; i < numChans; i++)
		values[i] = (U16) toCode(inputVoltage(chans[i], 0), fullScale(adRanges[i]));
	return 0;
}

short UD_AI_VoltScale(U16 card, U16 adRange, U16 reading, double *voltage)
{
	if (card != 0)
		return ERROR_INVALID_CARD;
	if (fullScale(adRange) == 0)
		return ERROR_INVALID_PARAMETER;
	*voltage = (short) reading / 32768.0 * fullScale(adRange);
	return 0;
}
