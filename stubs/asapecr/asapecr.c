/*
 * Stands in for the payment terminal's native library asapecr.dll, a device's driver that can't be
 * had here. It works from the request's text: a CRLF-separated key=value request is answered with
 * "\n"-separated key=value lines, the first Approved=Y or Approved=N, and a receipt whose ASCII
 * lines are separated by the literal text \r\n.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_INVOICES 4096
#define TEXT_SIZE 1024

enum { UNKNOWN, OPEN, CLOSED, SETTLED };

static int invoice_state[MAX_INVOICES]; /* OPEN once approved, SETTLED by an STL, CLOSED once voided or refunded */
static int last_invoice;
static int settlement_count;            /* operations approved since the last STL */
static long settlement_total;           /* their sum in minor units, refunds and voids subtracted */
static char response[TEXT_SIZE];
static char receipt[TEXT_SIZE];
static int refused;

/* Returns 0 when the setup file at path can be read. */
int TRPOSX_Init(const char *path)
{
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return 1;
    fclose(file);
    return 0;
}

/* Copies the value of key from the request into value, or an empty text when it is missing. */
static void field(const char *request, const char *key, char *value, size_t size)
{
    size_t key_length = strlen(key);
    const char *line = request;
    value[0] = '\0';
    while (line != NULL) {
        if (strncmp(line, key, key_length) == 0 && line[key_length] == '=') {
            size_t length = strcspn(line + key_length + 1, "\r\n");
            if (length >= size)
                length = size - 1;
            memcpy(value, line + key_length + 1, length);
            value[length] = '\0';
            return;
        }
        line = strstr(line, "\r\n");
        if (line != NULL)
            line += 2;
    }
}

/* The invoice an RRN names, or 0 when this terminal never gave it. */
static int invoice_of(const char *rrn)
{
    long invoice = strtol(rrn, NULL, 10);
    return invoice > 0 && invoice <= last_invoice ? (int)invoice : 0;
}

/* Writes minor units as units.cents. */
static void format_amount(char *text, size_t size, long amount)
{
    snprintf(text, size, "%s%ld.%02ld", amount < 0 ? "-" : "", labs(amount) / 100, labs(amount) % 100);
}

static int new_invoice(void)
{
    if (last_invoice + 1 >= MAX_INVOICES)
        return 0;
    invoice_state[++last_invoice] = OPEN;
    return last_invoice;
}

/* Carries out the request and reports the answer's and the receipt's lengths, closing NUL counted. */
int TRPOSX_Proc(const char *request, int *response_len, int *receipt_len)
{
    char token[256], merchant[256], message[16], currency[16], rrn[64], amount_text[32], result[32];
    const char *operation = NULL;
    long amount;
    int invoice = 0, refunded, settled;

    field(request, "Token", token, sizeof token);
    field(request, "MerchantNo", merchant, sizeof merchant);
    field(request, "MessageID", message, sizeof message);
    field(request, "Currency", currency, sizeof currency);
    field(request, "ECRReceiptNumber", rrn, sizeof rrn);
    field(request, "TransactionAmount", amount_text, sizeof amount_text);
    amount = strtol(amount_text, NULL, 10);
    response[0] = receipt[0] = '\0';
    refused = 0;

    if (token[0] == '\0' || merchant[0] == '\0') {
        refused = 1;
    } else if (strcmp(message, "PUR") == 0) {
        operation = "PURCHASE";
        if (amount > 0 && (invoice = new_invoice()) != 0)
            settlement_total += amount;
    } else if (strcmp(message, "REF") == 0) {
        operation = "REFUND";
        refunded = invoice_of(rrn);
        if (amount > 0 && rrn[0] != '\0' && (invoice = new_invoice()) != 0) {
            invoice_state[refunded] = CLOSED;
            settlement_total -= amount;
        }
    } else if (strcmp(message, "VOI") == 0) {
        operation = "VOID";
        invoice = invoice_of(rrn);
        refused = invoice_state[invoice] != OPEN && invoice_state[invoice] != SETTLED;
        if (invoice_state[invoice] == SETTLED) {
            invoice = 0; /* a settled payment can only be refunded: the void is declined */
        } else if (!refused) {
            invoice_state[invoice] = CLOSED;
            settlement_total -= amount;
        }
    } else if (strcmp(message, "STL") == 0) {
        format_amount(amount_text, sizeof amount_text, settlement_total);
        snprintf(response, sizeof response, "Approved=Y\nCount=%d\nTotal=%ld", settlement_count, settlement_total);
        snprintf(receipt, sizeof receipt, "PAYMENT TERMINAL\\r\\n\\r\\nSETTLEMENT\\r\\nCOUNT %d\\r\\nTOTAL %s",
                 settlement_count, amount_text);
        for (settled = 1; settled <= last_invoice; settled++)
            if (invoice_state[settled] == OPEN)
                invoice_state[settled] = SETTLED;
        settlement_count = 0;
        settlement_total = 0;
    } else {
        refused = 1;
    }

    if (operation != NULL && !refused) {
        if (invoice != 0) {
            settlement_count++;
            snprintf(response, sizeof response, "Approved=Y\nInvoiceNumber=%06d", invoice);
            snprintf(result, sizeof result, "INVOICE %06d", invoice);
        } else {
            snprintf(response, sizeof response, "Approved=N");
            snprintf(result, sizeof result, "DECLINED");
        }
        format_amount(amount_text, sizeof amount_text, amount);
        snprintf(receipt, sizeof receipt, "PAYMENT TERMINAL\\r\\n\\r\\n%s\\r\\nAMOUNT %s %s\\r\\n%s",
                 operation, amount_text, currency, result);
    }

    *response_len = (int)strlen(response) + 1;
    *receipt_len = (int)strlen(receipt) + 1;
    return refused;
}

/* Copies the answer and the receipt into the caller's buffers; non-zero, with empty texts, when refused. */
int TRPOSX_GetRsp(char *response_out, char *receipt_out)
{
    strcpy(response_out, response);
    strcpy(receipt_out, receipt);
    return refused;
}
