/*
 * Stand-in for the Asap PEC ECR library asapecr.dll (and the terminal behind it) that the Asap
 * driver calls through [DllImport("asapecr.dll")]; on Linux .NET finds it as libasapecr.dll.so.
 * No terminal is reached. TRPOSX_Init reads the terminal config file ("Key=Value" lines, groups
 * under "[Name]"; the terminal is [Terminal] Url=host:port). Each terminal keeps its counters and
 * journal in a state file next to the config file (asapecr_<host>_<port>.state), because the
 * driver re-initialises the library for every operation.
 * TRPOSX_Proc reads the operation file the driver wrote (MessageID, TransactionAmount in minor
 * units, MerchantNo, TRN, TrxID, SRVsubfunction) and prepares a "Key=Value" reply plus a receipt:
 *   PUR  approves: the amount comes back, RRN and invoice count up, the auth code is derived;
 *        a TRN that is already in the journal answers ResponseCode=27001 (look it up with JRN)
 *   REF  refunds the purchase whose RRN is TrxID, up to what is left of it
 *   SRV  SRVsubfunction 1 totals, 3 totals with the list of the batch (MerchantNo empty = all)
 *   STL  totals, then closes the batch (MerchantNo empty = all)
 *   JRN  answers the journal entry with the given TRN as it was first answered
 * Refusals carry Approve=N, ErrorReason=4 (other error) and the host code in ProcessingCode:
 * 13 bad amount, 76 original not found, 12 operation not supported.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_JOURNAL 500
#define TEXT 16384

typedef struct {
    char type[4], trn[32], merchant[64], rrn[13], auth[7], date[5], time[5];
    unsigned amount, refunded, invoice, batch;
} txn_t;

static int initialized;
static char state_path[1400], terminal_id[9];
static unsigned rrn_seq, invoice_seq, batch_no;
static txn_t journal[MAX_JOURNAL];
static int journal_len;
static char out[TEXT], rcpt[TEXT];

static void append(char *buf, const char *fmt, ...) {
    size_t used = strlen(buf);
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf + used, TEXT - used, fmt, ap);
    va_end(ap);
}

/* Value of key in a "Key=Value" file, within group (NULL = before any group). */
static int read_value(const char *path, const char *group, const char *key, char *value, size_t size) {
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    char line[1024], current[64] = "";
    int found = 0;
    value[0] = 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[') { snprintf(current, sizeof current, "%.*s", (int)strcspn(line + 1, "]"), line + 1); continue; }
        char *eq = strchr(line, '=');
        if (!eq || (group ? strcmp(current, group) : current[0]) != 0) continue;
        *eq = 0;
        if (strcmp(line, key) == 0) { snprintf(value, size, "%s", eq + 1); found = 1; }
    }
    fclose(f);
    return found ? 0 : 1;
}

static void save_state(void) {
    FILE *f = fopen(state_path, "w");
    if (!f) return;
    fprintf(f, "%u|%u|%u\n", rrn_seq, invoice_seq, batch_no);
    for (int i = 0; i < journal_len; i++) {
        txn_t *t = &journal[i];
        fprintf(f, "%s|%s|%s|%s|%s|%s|%s|%u|%u|%u|%u\n", t->type, t->trn, t->merchant, t->rrn, t->auth, t->date, t->time,
                t->amount, t->refunded, t->invoice, t->batch);
    }
    fclose(f);
}

static void load_state(void) {
    rrn_seq = invoice_seq = 0;
    batch_no = 1;
    journal_len = 0;
    FILE *f = fopen(state_path, "r");
    if (!f) return;
    char line[512];
    if (fgets(line, sizeof line, f)) sscanf(line, "%u|%u|%u", &rrn_seq, &invoice_seq, &batch_no);
    while (journal_len < MAX_JOURNAL && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        txn_t *t = &journal[journal_len];
        char *p = line, *field[11];
        int n = 0;
        while (n < 11 && (field[n] = strsep(&p, "|"))) n++;
        if (n < 11) continue;
        snprintf(t->type, sizeof t->type, "%s", field[0]);
        snprintf(t->trn, sizeof t->trn, "%s", field[1]);
        snprintf(t->merchant, sizeof t->merchant, "%s", field[2]);
        snprintf(t->rrn, sizeof t->rrn, "%s", field[3]);
        snprintf(t->auth, sizeof t->auth, "%s", field[4]);
        snprintf(t->date, sizeof t->date, "%s", field[5]);
        snprintf(t->time, sizeof t->time, "%s", field[6]);
        t->amount = strtoul(field[7], NULL, 10);
        t->refunded = strtoul(field[8], NULL, 10);
        t->invoice = strtoul(field[9], NULL, 10);
        t->batch = strtoul(field[10], NULL, 10);
        journal_len++;
    }
    fclose(f);
}

static void refuse(const char *processing_code, const char *reason) {
    append(out, "Approve=N\nResponseCode=0\nProcessingCode=%s\nErrorReason=4\nTerminalID=%s\n", processing_code, terminal_id);
    append(rcpt, "DECLINED\n%s\n", reason);
}

static void answer_txn(const txn_t *t) {
    append(out, "Approve=Y\nResponseCode=0\nProcessingCode=00\nErrorReason=3\nRRN=%s\nAuthorizationID=%s\nCurrency=980\n", t->rrn, t->auth);
    append(out, "Date=%s\nTime=%s\nInvoiceNumber=%u\nMerchantNo=%s\nPAN=444433******1111\nAcquiringBank=Stand-in Bank\n", t->date, t->time, t->invoice, t->merchant);
    append(out, "TerminalID=%s\nTransactionAmount=%u.%02u\n", terminal_id, t->amount / 100, t->amount % 100);
    append(rcpt, "%s\nTERMINAL %s MERCHANT %s\nAMOUNT %u.%02u UAH\nCARD 444433******1111\nRRN %s INVOICE %u\nAUTH CODE %s\n%.2s.%.2s %.2s:%.2s\n",
           strcmp(t->type, "PUR") == 0 ? "PURCHASE" : "REFUND", terminal_id, t->merchant, t->amount / 100, t->amount % 100,
           t->rrn, t->invoice, t->auth, t->date, t->date + 2, t->time, t->time + 2);
}

static txn_t *add_txn(const char *type, const char *trn, const char *merchant, unsigned amount) {
    if (journal_len == MAX_JOURNAL) { memmove(journal, journal + 1, sizeof(txn_t) * (MAX_JOURNAL - 1)); journal_len--; }
    txn_t *t = &journal[journal_len++];
    memset(t, 0, sizeof *t);
    snprintf(t->type, sizeof t->type, "%s", type);
    snprintf(t->trn, sizeof t->trn, "%s", trn);
    snprintf(t->merchant, sizeof t->merchant, "%s", merchant);
    t->amount = amount;
    t->invoice = ++invoice_seq;
    t->batch = batch_no;
    snprintf(t->rrn, sizeof t->rrn, "%012u", ++rrn_seq);
    snprintf(t->auth, sizeof t->auth, "%06u", (unsigned)((rrn_seq * 7919ULL + amount) % 1000000));
    time_t now = time(NULL);
    strftime(t->date, sizeof t->date, "%d%m", localtime(&now));
    strftime(t->time, sizeof t->time, "%H%M", localtime(&now));
    return t;
}

/* Totals of the open batch for one merchant (empty = all); close also ends the batch. */
static void totals(const char *merchant, const char *title, int list, int close) {
    unsigned sales = 0, sales_amt = 0, refunds = 0, refunds_amt = 0;
    append(rcpt, "%s\nTERMINAL %s BATCH %u\n", title, terminal_id, batch_no);
    for (int i = 0; i < journal_len; i++) {
        txn_t *t = &journal[i];
        if (t->batch != batch_no) continue;
        if (merchant[0] && strcmp(t->merchant, merchant) != 0) {
            if (close) t->batch = batch_no + 1; /* other merchants carry on in the next batch */
            continue;
        }
        if (strcmp(t->type, "PUR") == 0) { sales++; sales_amt += t->amount; }
        else { refunds++; refunds_amt += t->amount; }
        if (list) append(rcpt, "%u %s %u.%02u RRN %s\n", t->invoice, t->type, t->amount / 100, t->amount % 100, t->rrn);
        if (close) t->batch = 0; /* 0 = settled */
    }
    append(rcpt, "SALES %u %u.%02u\nREFUNDS %u %u.%02u\n", sales, sales_amt / 100, sales_amt % 100, refunds, refunds_amt / 100, refunds_amt % 100);
    time_t now = time(NULL);
    char date[5], hm[5];
    strftime(date, sizeof date, "%d%m", localtime(&now));
    strftime(hm, sizeof hm, "%H%M", localtime(&now));
    append(out, "Approve=Y\nResponseCode=0\nProcessingCode=00\nErrorReason=3\nTerminalID=%s\nMerchantNo=%s\nDate=%s\nTime=%s\n", terminal_id, merchant, date, hm);
    append(out, "BatchNumber=%u\nSalesCount=%u\nSalesAmount=%u.%02u\nRefundsCount=%u\nRefundsAmount=%u.%02u\n",
           batch_no, sales, sales_amt / 100, sales_amt % 100, refunds, refunds_amt / 100, refunds_amt % 100);
}

EXPORT int TRPOSX_Init(const char *cfg, void *screen_show, void *screen_close) {
    (void)screen_show;
    (void)screen_close;
    char url[256], dir[1024];
    if (!cfg || read_value(cfg, "Terminal", "Url", url, sizeof url) != 0 || !strchr(url, ':')) return -1;
    const char *slash = strrchr(cfg, '/');
    snprintf(dir, sizeof dir, "%.*s", slash ? (int)(slash - cfg) : 1, slash ? cfg : ".");
    for (char *p = url; *p; p++) if (*p == ':' || *p == '/') *p = '_';
    snprintf(state_path, sizeof state_path, "%s/asapecr_%s.state", dir, url);
    unsigned hash = 5381;
    for (const char *p = url; *p; p++) hash = hash * 33 + (unsigned char)*p;
    snprintf(terminal_id, sizeof terminal_id, "A%07u", hash % 10000000);
    load_state();
    initialized = 1;
    return 0;
}

EXPORT int TRPOSX_Proc(const char *oper, int *len_out, int *len_rcpt) {
    char id[8], amount_text[16], merchant[64], trn[32], trx[32], sub[8];
    out[0] = rcpt[0] = 0;
    if (len_out) *len_out = 0;
    if (len_rcpt) *len_rcpt = 0;
    if (!initialized || !oper || read_value(oper, NULL, "MessageID", id, sizeof id) != 0) return -1;
    read_value(oper, NULL, "TransactionAmount", amount_text, sizeof amount_text);
    read_value(oper, NULL, "MerchantNo", merchant, sizeof merchant);
    read_value(oper, NULL, "TRN", trn, sizeof trn);
    read_value(oper, NULL, "TrxID", trx, sizeof trx);
    read_value(oper, NULL, "SRVsubfunction", sub, sizeof sub);
    unsigned amount = strtoul(amount_text, NULL, 10);

    if (strcmp(id, "PUR") == 0 || strcmp(id, "REF") == 0) {
        txn_t *orig = NULL;
        for (int i = 0; i < journal_len; i++)
            if (trn[0] && strcmp(journal[i].trn, trn) == 0) orig = &journal[i];
        if (orig) {
            append(out, "Approve=N\nResponseCode=27001\nErrorReason=4\nTerminalID=%s\n", terminal_id);
        } else if (amount == 0) {
            refuse("13", "INVALID AMOUNT");
        } else if (id[0] == 'P') {
            answer_txn(add_txn("PUR", trn, merchant, amount));
        } else {
            for (int i = 0; i < journal_len; i++)
                if (strcmp(journal[i].type, "PUR") == 0 && strcmp(journal[i].rrn, trx) == 0) orig = &journal[i];
            if (!orig) refuse("76", "ORIGINAL NOT FOUND");
            else if (amount > orig->amount - orig->refunded) refuse("13", "AMOUNT ABOVE ORIGINAL");
            else { orig->refunded += amount; answer_txn(add_txn("REF", trn, merchant, amount)); }
        }
    } else if (strcmp(id, "JRN") == 0) {
        txn_t *t = NULL;
        for (int i = 0; i < journal_len; i++)
            if (strcmp(journal[i].trn, trn) == 0) t = &journal[i];
        if (t) answer_txn(t);
        else refuse("76", "TRN NOT FOUND");
    } else if (strcmp(id, "SRV") == 0 && (strcmp(sub, "1") == 0 || strcmp(sub, "3") == 0)) {
        totals(merchant, sub[0] == '1' ? "BATCH TOTALS" : "BATCH JOURNAL", sub[0] == '3', 0);
    } else if (strcmp(id, "STL") == 0) {
        totals(merchant, "SETTLEMENT", 0, 1);
        batch_no++;
    } else {
        refuse("12", "OPERATION NOT SUPPORTED");
    }
    save_state();
    if (len_out) *len_out = (int)strlen(out);
    if (len_rcpt) *len_rcpt = (int)strlen(rcpt);
    return 0;
}

/* Copies exactly the lengths TRPOSX_Proc reported, without a terminating NUL. */
EXPORT int TRPOSX_GetRsp(char *out_params, char *receipt) {
    if (out_params) memcpy(out_params, out, strlen(out));
    if (receipt) memcpy(receipt, rcpt, strlen(rcpt));
    return 0;
}

EXPORT int TRPOSX_Close(void) {
    initialized = 0;
    return 0;
}
