/*
 * Stand-in for the Windows smart card API (winscard.dll) with one reader and one Thai ID card, so
 * that the bridge's reader code runs unchanged on a machine without the smart card service.
 * It exports the six entries the bridge calls, with their Windows signatures. The card is an
 * image file named by WINSCARD_CARD_FILE: unset means no reader, a missing file means no card.
 * The image holds the card's memory at the offsets READ BINARY asks for.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_NO_SMARTCARD ((int32_t)0x8010000C)
#define SCARD_E_NO_READERS_AVAILABLE ((int32_t)0x8010002E)
#define SCARD_W_REMOVED_CARD ((int32_t)0x80100069)
#define SCARD_PROTOCOL_T0 1

static const char reader_name[] = "Stand-in Thai ID Card Reader 0";
static const uint8_t thai_application[] = {0xA0, 0x00, 0x00, 0x00, 0x54, 0x48, 0x00, 0x01};

/* One connection; a READ BINARY leaves its bytes waiting for GET RESPONSE. */
struct card {
    long offset;
    int length;
};

/* Opens the card image, or gives NULL while the card is out of the reader. */
static FILE *open_image(void)
{
    const char *path = getenv("WINSCARD_CARD_FILE");
    return path ? fopen(path, "rb") : NULL;
}

static int32_t answer(uint8_t *receive, uint32_t *receive_length, const uint8_t *data, uint32_t length,
                      uint8_t sw1, uint8_t sw2)
{
    if (*receive_length < length + 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    if (length)
        memcpy(receive, data, length);
    receive[length] = sw1;
    receive[length + 1] = sw2;
    *receive_length = length + 2;
    return SCARD_S_SUCCESS;
}

int32_t SCardEstablishContext(uint32_t scope, const void *reserved1, const void *reserved2, intptr_t *context)
{
    *context = 1;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t context)
{
    return SCARD_S_SUCCESS;
}

/* Writes the reader list as UTF-16 names, each ended by a NUL, with one more NUL at the end. */
int32_t SCardListReadersW(intptr_t context, const uint16_t *groups, uint16_t *readers, uint32_t *length)
{
    uint32_t needed = sizeof reader_name + 1;
    if (!getenv("WINSCARD_CARD_FILE"))
        return SCARD_E_NO_READERS_AVAILABLE;
    if (readers) {
        if (*length < needed)
            return SCARD_E_INSUFFICIENT_BUFFER;
        for (uint32_t i = 0; i < needed - 1; i++)
            readers[i] = (uint8_t)reader_name[i];
        readers[needed - 1] = 0;
    }
    *length = needed;
    return SCARD_S_SUCCESS;
}

int32_t SCardConnectW(intptr_t context, const uint16_t *reader, uint32_t share_mode, uint32_t protocols,
                      intptr_t *card, uint32_t *active_protocol)
{
    FILE *image = open_image();
    if (!image)
        return SCARD_E_NO_SMARTCARD;
    fclose(image);
    *card = (intptr_t)calloc(1, sizeof(struct card));
    *active_protocol = SCARD_PROTOCOL_T0;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disposition)
{
    free((struct card *)card);
    return SCARD_S_SUCCESS;
}

int32_t SCardTransmit(intptr_t handle, const void *send_pci, const uint8_t *send, uint32_t send_length,
                      void *receive_pci, uint8_t *receive, uint32_t *receive_length)
{
    struct card *card = (struct card *)handle;
    uint8_t data[256];
    FILE *image;
    long size;
    if (!card)
        return SCARD_E_INVALID_HANDLE;
    if (!(image = open_image()))
        return SCARD_W_REMOVED_CARD;
    fseek(image, 0, SEEK_END);
    size = ftell(image);

    int32_t result;
    if (send_length == 13 && !memcmp(send, "\x00\xA4\x04\x00\x08", 5)) {
        /* SELECT by application ID: only the Thai ID application is on the card. */
        result = memcmp(send + 5, thai_application, 8) ? answer(receive, receive_length, NULL, 0, 0x6A, 0x82)
                                                       : answer(receive, receive_length, NULL, 0, 0x90, 0x00);
    } else if (send_length == 7 && send[0] == 0x80 && send[1] == 0xB0) {
        /* READ BINARY: P1 P2 is the offset, the last byte the length; the bytes wait for GET RESPONSE. */
        long offset = (send[2] << 8) | send[3];
        if (offset + send[6] > size) {
            card->length = 0;
            result = answer(receive, receive_length, NULL, 0, 0x6B, 0x00);
        } else {
            card->offset = offset;
            card->length = send[6];
            result = answer(receive, receive_length, NULL, 0, 0x61, send[6]);
        }
    } else if (send_length == 5 && !memcmp(send, "\x00\xC0\x00\x00", 4)) {
        /* GET RESPONSE: gives the bytes of the last READ BINARY once. */
        if (!card->length || send[4] > card->length) {
            result = answer(receive, receive_length, NULL, 0, 0x69, 0x85);
        } else {
            fseek(image, card->offset, SEEK_SET);
            uint32_t read = (uint32_t)fread(data, 1, send[4], image);
            card->length = 0;
            result = answer(receive, receive_length, data, read, 0x90, 0x00);
        }
    } else {
        result = answer(receive, receive_length, NULL, 0, 0x6D, 0x00);
    }
    fclose(image);
    return result;
}
