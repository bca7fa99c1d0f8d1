/* Stands in for the native OmsFileParser.dll: fills ESObject from the SMARTIMAGE header of stubs/SmartPanel/FORMAT.md. */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* RuntimeLayer's ESObject: sequential, ByValTStr UTF-16 fields */
typedef struct
{
	char16_t Artifact_TemplateName[256];
	char16_t Artifact_RestoreAfter[256];
	char16_t Firmware_SupportedFeatures[256];
	char16_t Version_ReleaseNo[64];
	char16_t Version_Build[64];
	char16_t Version_BuildDate[64];
} ESObject;

#define HEADER_LIMIT 65536

/* UTF-16 path -> UTF-8; the caller frees the result */
static char *utf16_to_utf8(const char16_t *text)
{
	size_t length = 0;
	while (text[length] != 0)
	{
		length++;
	}
	char *result = malloc(length * 3 + 1);
	char *out = result;
	if (result == NULL)
	{
		return NULL;
	}
	for (size_t i = 0; i < length; i++)
	{
		unsigned long c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
		{
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		}
		if (c < 0x80)
		{
			*out++ = (char)c;
		}
		else if (c < 0x800)
		{
			*out++ = (char)(0xC0 | (c >> 6));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			*out++ = (char)(0xE0 | (c >> 12));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			*out++ = (char)(0xF0 | (c >> 18));
			*out++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*out = 0;
	return result;
}

/* UTF-8 value -> UTF-16 field of `size` units, cut to fit and zero-terminated */
static void utf8_to_field(const unsigned char *text, size_t length, char16_t *field, size_t size)
{
	size_t n = 0;
	for (size_t i = 0; i < length;)
	{
		unsigned long c = text[i];
		size_t extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
		for (i++; extra > 0 && i < length; extra--, i++)
		{
			c = (c << 6) | (text[i] & 0x3F);
		}
		if (c >= 0x10000)
		{
			if (n + 2 >= size)
			{
				break;
			}
			field[n++] = (char16_t)(0xD800 + ((c - 0x10000) >> 10));
			field[n++] = (char16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
		}
		else
		{
			if (n + 1 >= size)
			{
				break;
			}
			field[n++] = (char16_t)c;
		}
	}
	field[n] = 0;
}

static void set_value(ESObject *es, const char *key, size_t keyLength, const unsigned char *value, size_t valueLength)
{
	static const struct { const char *name; size_t offset; size_t size; } fields[] =
	{
		{ "Artifact_TemplateName", offsetof(ESObject, Artifact_TemplateName), 256 },
		{ "Artifact_RestoreAfter", offsetof(ESObject, Artifact_RestoreAfter), 256 },
		{ "Firmware_SupportedFeatures", offsetof(ESObject, Firmware_SupportedFeatures), 256 },
		{ "Version_ReleaseNo", offsetof(ESObject, Version_ReleaseNo), 64 },
		{ "Version_Build", offsetof(ESObject, Version_Build), 64 },
		{ "Version_BuildDate", offsetof(ESObject, Version_BuildDate), 64 }
	};
	for (size_t i = 0; i < sizeof(fields) / sizeof(fields[0]); i++)
	{
		if (strlen(fields[i].name) == keyLength && memcmp(fields[i].name, key, keyLength) == 0)
		{
			utf8_to_field(value, valueLength, (char16_t *)((char *)es + fields[i].offset), fields[i].size);
		}
	}
}

/* Reads the header of an image or backup file; returns 1 (TRUE) when the file holds a complete SMARTIMAGE header. */
int GetESObject(const char16_t *omsFilePath, ESObject *es)
{
	if (omsFilePath == NULL || es == NULL)
	{
		return 0;
	}
	char *path = utf16_to_utf8(omsFilePath);
	FILE *file = path == NULL ? NULL : fopen(path, "rb");
	free(path);
	if (file == NULL)
	{
		return 0;
	}

	memset(es, 0, sizeof(ESObject));
	unsigned char line[HEADER_LIMIT];
	size_t length = 0;
	int first = 1;
	int complete = 0;
	for (long count = 0; count < HEADER_LIMIT; count++)
	{
		int c = fgetc(file);
		if (c == EOF)
		{
			break;
		}
		if (c != '\n')
		{
			line[length++] = (unsigned char)c;
			continue;
		}
		if (length > 0 && line[length - 1] == '\r')
		{
			length--;
		}
		if (first)
		{
			if (length != 10 || memcmp(line, "SMARTIMAGE", 10) != 0)
			{
				break;
			}
			first = 0;
		}
		else if (length == 0)
		{
			complete = 1;
			break;
		}
		else
		{
			unsigned char *separator = memchr(line, '=', length);
			if (separator != NULL && separator != line)
			{
				size_t keyLength = (size_t)(separator - line);
				set_value(es, (const char *)line, keyLength, separator + 1, length - keyLength - 1);
			}
		}
		length = 0;
	}
	fclose(file);
	return complete;
}
