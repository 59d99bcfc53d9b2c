/*
 * Stand-in for the Ingenico BPOS1 ECR library libcBPOSLib.so (and the terminal behind it) that the
 * IngenicoBPOS driver loads on Linux through CBPOSLib_Delegate (one export "BPOSLib_<name>" per
 * delegate field). No terminal is reached: each link opened (TCP "ip:port", serial port name, or
 * auto-detect) is one terminal with two merchants, its own RRN and invoice counters, a batch and the
 * copy of its last settlement, kept for the life of the process.
 *
 * Every command completes before it returns, so LastResult reads 0 (done) or 1 (error), never 2.
 * The getters report the state of the last command: the amount sent comes back, RRN and invoice
 * count up, the auth code is derived from them, the receipt is built from the amount, and totals
 * are summed from the terminal's own batch (voided entries count as cancelled). Errors:
 *   LastErrorCode 1  no link open (CommOpen* not called or failed)
 *   LastErrorCode 3  a TCP port that is not a number 1..65535
 *   LastErrorCode 4  rejected, reason in ResponseCode:
 *                    1000 bad request (unknown merchant, zero amount, unknown invoice or RRN,
 *                         refund above what is left of the original, nothing to print or correct)
 *                    1003 batch full (settle first)
 *                    1008 already complete (void of a voided invoice, Confirm with nothing pending)
 * A purchase or refund stays pending until the next command: Cancel then reverses it, anything else
 * (Confirm, or the next operation when the ECR does not confirm) leaves it in the batch.
 * Exports the driver never calls answer "not supported" (LastErrorCode 4, ResponseCode 1000), and
 * their getters read empty or 0.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define TEXT_MAX 8192 /* the wrapper's buffer: 8192 chars plus NUL; we write at most 8191 + NUL */
#define MAX_TERMINALS 16
#define MAX_BATCH 200
#define MERCHANTS 2

enum { TXN_NONE = 0, TXN_PURCHASE = 1, TXN_REFUND = 2, TXN_VOID = 3 }; /* TransactionType values */

typedef struct {
    int type;
    unsigned amount, add_amount, invoice;
    int merchant;
    char rrn[13], auth[7], date_time[20];
    int voided;
    unsigned refunded; /* refunded so far, for purchases */
} txn_t;

typedef struct {
    char link[128];
    char terminal_id[9];
    unsigned long long rrn_base;
    unsigned rrn_seq, invoice_seq, batch_no;
    txn_t batch[MAX_BATCH];
    int batch_len;
    txn_t history[MAX_BATCH]; /* settled purchases, so a refund can still find its original */
    int history_len;
    char last_settle[TEXT_MAX];
} terminal_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static terminal_t terminals[MAX_TERMINALS];
static int terminal_count;
static terminal_t *term;       /* the open link, NULL when closed */
static txn_t *pending;         /* purchase/refund that Cancel can still reverse */
static txn_t *pending_orig;    /* the purchase a pending refund took its amount from */
static char log_path[1024];
static int log_level;

/* State of the last command, read by the getters. */
static struct {
    unsigned char result, error_code;
    int response_code;
    char error_text[256];
    txn_t txn;
    char merchant_id[16], receipt[TEXT_MAX], terminal_info[256];
    unsigned totals[6]; /* debit num/amt, credit num/amt, cancelled num/amt */
    unsigned txn_num;
} cur;

static const char *merchant_names[MERCHANTS] = { "Shop 1", "Shop 2" };

static int no_link(void) {
    cur.result = 1;
    cur.error_code = 1;
    snprintf(cur.error_text, sizeof cur.error_text, "No connection with the terminal: the port is not open");
    return 0;
}

/* Starts a command: takes the lock and clears the reported values. Returns 0 when the command
 * needs a link and none is open. */
static int begin(int needs_link) {
    pthread_mutex_lock(&lock);
    memset(&cur, 0, sizeof cur);
    return needs_link && !term ? no_link() : 1;
}

/* Ends a command: writes a line to the log set by useLogging and releases the lock. */
static int end_cmd(const char *what, ...) {
    FILE *f = log_level && log_path[0] ? fopen(log_path, "a") : NULL;
    if (f) {
        time_t now = time(NULL);
        char stamp[32];
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s ", stamp);
        va_list ap;
        va_start(ap, what);
        vfprintf(f, what, ap);
        va_end(ap);
        fprintf(f, " -> LastResult=%d LastErrorCode=%d ResponseCode=%d %s\n", cur.result, cur.error_code, cur.response_code, cur.error_text);
        fclose(f);
    }
    int rc = cur.result == 0 ? 0 : 1;
    pthread_mutex_unlock(&lock);
    return rc;
}

static void reject(int response_code, const char *fmt, ...) {
    cur.result = 1;
    cur.error_code = 4;
    cur.response_code = response_code;
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(cur.error_text, sizeof cur.error_text, fmt, ap);
    va_end(ap);
}

static void copy_text(char *dst, const char *src) {
    size_t n = strlen(src);
    if (n > TEXT_MAX - 1) n = TEXT_MAX - 1;
    memcpy(dst, src, n);
    dst[n] = 0;
}

static void append(char *buf, const char *fmt, ...) {
    size_t used = strlen(buf);
    if (used >= TEXT_MAX - 1) return;
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf + used, TEXT_MAX - used, fmt, ap);
    va_end(ap);
}

static void merchant_id_of(int merchant, char *out, size_t size) {
    snprintf(out, size, "%.6s%02d", term->terminal_id + 2, merchant);
}

static void open_link(const char *link) {
    for (int i = 0; i < terminal_count; i++)
        if (strcmp(terminals[i].link, link) == 0) { term = &terminals[i]; return; }
    if (terminal_count == MAX_TERMINALS) { /* reuse the oldest slot */
        memmove(&terminals[0], &terminals[1], sizeof(terminal_t) * (MAX_TERMINALS - 1));
        terminal_count--;
    }
    term = &terminals[terminal_count++];
    memset(term, 0, sizeof *term);
    snprintf(term->link, sizeof term->link, "%s", link);
    unsigned hash = 5381;
    for (const char *p = link; *p; p++) hash = hash * 33 + (unsigned char)*p;
    snprintf(term->terminal_id, sizeof term->terminal_id, "S1%06u", hash % 1000000);
    term->rrn_base = (unsigned long long)(hash % 1000000) * 1000000ULL;
    term->batch_no = 1;
}

static void report_txn(const txn_t *t) {
    cur.txn = *t;
    merchant_id_of(t->merchant, cur.merchant_id, sizeof cur.merchant_id);
}

static const char *type_name(int type) {
    return type == TXN_PURCHASE ? "PURCHASE" : type == TXN_REFUND ? "REFUND" : type == TXN_VOID ? "VOID" : "";
}

static void txn_receipt(const txn_t *t, char *out) {
    char mid[16];
    merchant_id_of(t->merchant, mid, sizeof mid);
    out[0] = 0;
    append(out, "%s\nTERMINAL %s MERCHANT %s\n%s\n", merchant_names[t->merchant - 1], term->terminal_id, mid, type_name(t->type));
    append(out, "AMOUNT %u.%02u UAH\n", t->amount / 100, t->amount % 100);
    if (t->add_amount) append(out, "DISCOUNT %u.%02u UAH\n", t->add_amount / 100, t->add_amount % 100);
    append(out, "CARD 444433******1111 VISA\nRRN %s INVOICE %u\nAUTH CODE %s\n%s\n", t->rrn, t->invoice, t->auth, t->date_time);
}

/* Sums the batch for one merchant (0 = all) into cur.totals and writes the report into out. */
static void batch_totals(int merchant, const char *title, int list, char *out) {
    memset(cur.totals, 0, sizeof cur.totals);
    cur.txn_num = 0;
    out[0] = 0;
    append(out, "%s\nTERMINAL %s BATCH %u\n", title, term->terminal_id, term->batch_no);
    for (int i = 0; i < term->batch_len; i++) {
        txn_t *t = &term->batch[i];
        if (merchant && t->merchant != merchant) continue;
        int slot = t->voided ? 4 : t->type == TXN_PURCHASE ? 0 : 2;
        cur.totals[slot]++;
        cur.totals[slot + 1] += t->amount;
        cur.txn_num++;
        if (list)
            append(out, "%u %s%s %u.%02u RRN %s\n", t->invoice, type_name(t->type), t->voided ? " VOIDED" : "", t->amount / 100, t->amount % 100, t->rrn);
    }
    append(out, "DEBIT %u %u.%02u\nCREDIT %u %u.%02u\nCANCELLED %u %u.%02u\n",
           cur.totals[0], cur.totals[1] / 100, cur.totals[1] % 100, cur.totals[2], cur.totals[3] / 100, cur.totals[3] % 100,
           cur.totals[4], cur.totals[5] / 100, cur.totals[5] % 100);
}

/* Merchant index of an operation: 0 means the first merchant. Returns 0 when unknown. */
static int merchant_of(unsigned char idx) {
    if (idx == 0) return 1;
    if (idx > MERCHANTS) { reject(1000, "Merchant index %u is not configured", idx); return 0; }
    return idx;
}

static txn_t *new_txn(int type, unsigned amount, unsigned add_amount, int merchant) {
    if (term->batch_len == MAX_BATCH) { reject(1003, "Batch is full, run a settlement"); return NULL; }
    txn_t *t = &term->batch[term->batch_len++];
    memset(t, 0, sizeof *t);
    t->type = type;
    t->amount = amount;
    t->add_amount = add_amount;
    t->merchant = merchant;
    t->invoice = ++term->invoice_seq;
    term->rrn_seq++;
    snprintf(t->rrn, sizeof t->rrn, "%012llu", term->rrn_base + term->rrn_seq);
    snprintf(t->auth, sizeof t->auth, "%06u", (unsigned)((term->rrn_seq * 7919ULL + amount) % 1000000));
    time_t now = time(NULL);
    strftime(t->date_time, sizeof t->date_time, "%d.%m.%Y %H:%M:%S", localtime(&now));
    return t;
}

static void finish_txn(txn_t *t) {
    pending = t;
    pending_orig = NULL;
    report_txn(t);
    cur.txn_num = term->batch_len;
    txn_receipt(t, cur.receipt);
}

/* ---- link and library ---- */

EXPORT int BPOSLib_InitializeBPOS(void) { return 0; }

/* Runs from the wrapper's finalizer at any time, so it leaves the links and batches alone. */
EXPORT int BPOSLib_UninitializeBPOS(void) { return 0; }

EXPORT int BPOSLib_SetErrorLang(unsigned char lang) {
    begin(0);
    return end_cmd("SetErrorLang(%u)", lang); /* descriptions are English only */
}

EXPORT int BPOSLib_useLogging(unsigned char level, const char *path) {
    begin(0);
    log_level = level;
    snprintf(log_path, sizeof log_path, "%s", path ? path : "");
    return end_cmd("useLogging(%u)", level);
}

EXPORT int BPOSLib_CommOpen(const char *port, unsigned int baud) {
    begin(0);
    pending = NULL;
    if (!port || !*port) { term = NULL; cur.result = 1; cur.error_code = 2; snprintf(cur.error_text, sizeof cur.error_text, "No port given"); }
    else { char link[128]; snprintf(link, sizeof link, "com:%s", port); open_link(link); }
    return end_cmd("CommOpen(%s,%u)", port ? port : "", baud);
}

EXPORT int BPOSLib_CommOpenAuto(unsigned int baud) {
    begin(0);
    pending = NULL;
    open_link("auto");
    return end_cmd("CommOpenAuto(%u)", baud);
}

EXPORT int BPOSLib_CommOpenTCP(const char *ip, const char *port) {
    begin(0);
    pending = NULL;
    char *endp;
    long p = port ? strtol(port, &endp, 10) : 0;
    if (!ip || !*ip || !port || *endp || p < 1 || p > 65535) {
        term = NULL;
        cur.result = 1;
        cur.error_code = 3;
        snprintf(cur.error_text, sizeof cur.error_text, "Cannot connect to %s:%s", ip ? ip : "", port ? port : "");
    } else {
        char link[128];
        snprintf(link, sizeof link, "tcp:%s:%ld", ip, p);
        open_link(link);
    }
    return end_cmd("CommOpenTCP(%s,%s)", ip ? ip : "", port ? port : "");
}

EXPORT int BPOSLib_CommClose(void) {
    begin(0);
    term = NULL;
    return end_cmd("CommClose()");
}

/* ---- terminal commands ---- */

EXPORT int BPOSLib_Ping(void) {
    begin(1);
    return end_cmd("Ping()");
}

EXPORT int BPOSLib_POSGetInfo(void) {
    if (begin(1)) {
        /* The driver takes the names after the first '/' as merchants 1, 2, ... */
        snprintf(cur.terminal_info, sizeof cur.terminal_info, "BPOS1 stand-in %s/%s/%s", term->terminal_id, merchant_names[0], merchant_names[1]);
        merchant_id_of(1, cur.merchant_id, sizeof cur.merchant_id);
    }
    return end_cmd("POSGetInfo()");
}

EXPORT int BPOSLib_CheckConnection(unsigned char idx) {
    if (begin(1)) {
        if (idx == 0 || idx > MERCHANTS) reject(1000, "Merchant index %u is not configured", idx);
        else merchant_id_of(idx, cur.merchant_id, sizeof cur.merchant_id);
    }
    return end_cmd("CheckConnection(%u)", idx);
}

EXPORT int BPOSLib_Purchase(unsigned long long amount, unsigned long long add_amount, unsigned char idx) {
    if (begin(1)) {
        pending = NULL;
        int merchant = merchant_of(idx);
        txn_t *t;
        if (merchant && (amount == 0 || amount > 0xFFFFFFFFULL || add_amount > amount)) reject(1000, "Invalid amount");
        else if (merchant && (t = new_txn(TXN_PURCHASE, (unsigned)amount, (unsigned)add_amount, merchant))) finish_txn(t);
    }
    return end_cmd("Purchase(%llu,%llu,%u)", amount, add_amount, idx);
}

static txn_t *find_by_rrn(txn_t *list, int len, const char *rrn) {
    for (int i = 0; i < len; i++)
        if (list[i].type == TXN_PURCHASE && !list[i].voided && strcmp(list[i].rrn, rrn) == 0) return &list[i];
    return NULL;
}

EXPORT int BPOSLib_Refund(unsigned long long amount, unsigned long long add_amount, unsigned char idx, const char *rrn) {
    if (begin(1)) {
        pending = NULL;
        int merchant = merchant_of(idx);
        txn_t *orig = NULL, *t;
        if (merchant) {
            orig = find_by_rrn(term->batch, term->batch_len, rrn ? rrn : "");
            if (!orig) orig = find_by_rrn(term->history, term->history_len, rrn ? rrn : "");
            if (!orig) reject(1000, "Original transaction RRN %s not found", rrn ? rrn : "");
            else if (amount == 0 || amount > orig->amount - orig->refunded) reject(1000, "Refund amount exceeds what is left of RRN %s", rrn);
            else if ((t = new_txn(TXN_REFUND, (unsigned)amount, (unsigned)add_amount, merchant))) {
                orig->refunded += (unsigned)amount;
                finish_txn(t);
                pending_orig = orig;
            }
        }
    }
    return end_cmd("Refund(%llu,%llu,%u,%s)", amount, add_amount, idx, rrn ? rrn : "");
}

/* Voids an entry of the current batch; the reply carries the voided entry with TxnType 3. */
EXPORT int BPOSLib_Void(unsigned int invoice, unsigned char idx) {
    if (begin(1)) {
        pending = NULL;
        txn_t *t = NULL;
        for (int i = 0; i < term->batch_len && !t; i++)
            if (term->batch[i].invoice == invoice && (idx == 0 || term->batch[i].merchant == idx)) t = &term->batch[i];
        if (!t) reject(1000, "Invoice %u not found in the current batch", invoice);
        else if (t->voided) reject(1008, "Invoice %u is already voided", invoice);
        else {
            t->voided = 1;
            report_txn(t);
            cur.txn.type = TXN_VOID;
            cur.txn_num = term->batch_len;
            txn_receipt(&cur.txn, cur.receipt);
        }
    }
    return end_cmd("Void(%u,%u)", invoice, idx);
}

EXPORT int BPOSLib_Confirm(void) {
    if (begin(1)) {
        if (!pending) { cur.error_code = 4; cur.response_code = 1008; snprintf(cur.error_text, sizeof cur.error_text, "Nothing to confirm"); }
        else report_txn(pending);
        pending = NULL;
    }
    return end_cmd("Confirm()");
}

/* Reverses the pending purchase or refund; with nothing pending there is nothing to do. */
EXPORT int BPOSLib_Cancel(void) {
    if (begin(1) && pending) {
        report_txn(pending);
        if (pending->type == TXN_REFUND) pending_orig->refunded -= pending->amount;
        term->batch_len--; /* the pending entry is always the last one */
        pending = NULL;
    }
    return end_cmd("Cancel()");
}

EXPORT int BPOSLib_CorrectTransaction(unsigned int amount, unsigned int add_amount) {
    if (begin(1)) {
        if (!pending || pending->type != TXN_PURCHASE) reject(1000, "No purchase to correct");
        else { pending->amount = amount; pending->add_amount = add_amount; finish_txn(pending); }
    }
    return end_cmd("CorrectTransaction(%u,%u)", amount, add_amount);
}

EXPORT int BPOSLib_GetBatchTotals(unsigned char idx) {
    if (begin(1)) { pending = NULL; batch_totals(idx, "BATCH TOTALS", 0, cur.receipt); }
    return end_cmd("GetBatchTotals(%u)", idx);
}

EXPORT int BPOSLib_PrintBatchTotals(unsigned char idx) {
    if (begin(1)) { pending = NULL; batch_totals(idx, "BATCH TOTALS", 0, cur.receipt); }
    return end_cmd("PrintBatchTotals(%u)", idx);
}

EXPORT int BPOSLib_PrintBatchJournal(unsigned char idx) {
    if (begin(1)) { pending = NULL; batch_totals(idx, "BATCH JOURNAL", 1, cur.receipt); }
    return end_cmd("PrintBatchJournal(%u)", idx);
}

/* Closes the batch of one merchant (0 = all): reports its totals and keeps the report as the last
 * settlement copy. Settled purchases move to the history, where refunds still find them. */
EXPORT int BPOSLib_Settlement(unsigned char idx) {
    if (begin(1)) {
        pending = NULL;
        batch_totals(idx, "SETTLEMENT", 0, cur.receipt);
        copy_text(term->last_settle, cur.receipt);
        int kept = 0;
        for (int i = 0; i < term->batch_len; i++) {
            txn_t *t = &term->batch[i];
            if (idx && t->merchant != idx) term->batch[kept++] = *t;
            else if (t->type == TXN_PURCHASE && !t->voided) {
                if (term->history_len == MAX_BATCH) memmove(term->history, term->history + 1, sizeof(txn_t) * --term->history_len);
                term->history[term->history_len++] = *t;
            }
        }
        term->batch_len = kept;
        term->batch_no++;
    }
    return end_cmd("Settlement(%u)", idx);
}

EXPORT int BPOSLib_PrintLastSettleCopy(unsigned char idx) {
    if (begin(1)) {
        if (!term->last_settle[0]) reject(1000, "No settlement to copy");
        else copy_text(cur.receipt, term->last_settle);
    }
    return end_cmd("PrintLastSettleCopy(%u)", idx);
}

/* Reissues the receipt of the last command; the other reported values stay as they were. */
EXPORT int BPOSLib_ReqCurrReceipt(void) {
    pthread_mutex_lock(&lock);
    cur.result = cur.error_code = 0;
    cur.response_code = 0;
    cur.error_text[0] = 0;
    if (!term) no_link();
    else if (!cur.receipt[0]) reject(1000, "No receipt to print");
    return end_cmd("ReqCurrReceipt()");
}

/* ---- getters ---- */

static int get_text(char *out, const char *value) {
    if (!out) return 1;
    pthread_mutex_lock(&lock);
    copy_text(out, value);
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT unsigned char BPOSLib_LastResult(void) { return cur.result; }
EXPORT unsigned char BPOSLib_LastErrorCode(void) { return cur.error_code; }
EXPORT int BPOSLib_ResponseCode(void) { return cur.response_code; }
EXPORT int BPOSLib_LastErrorDescription(char *s) { return get_text(s, cur.error_text); }
EXPORT int BPOSLib_LastStatMsgCode(void) { return 0; }
EXPORT int BPOSLib_LastStatMsgDescription(char *s) { return get_text(s, ""); }
EXPORT int BPOSLib_TerminalID(char *s) { return get_text(s, term ? term->terminal_id : ""); }
EXPORT int BPOSLib_MerchantID(char *s) { return get_text(s, cur.merchant_id); }
EXPORT int BPOSLib_PAN(char *s) { return get_text(s, cur.txn.type ? "444433******1111" : ""); }
EXPORT int BPOSLib_ExpDate(char *s) { return get_text(s, cur.txn.type ? "2912" : ""); }
EXPORT int BPOSLib_CardHolder(char *s) { return get_text(s, cur.txn.type ? "TEST/CARDHOLDER" : ""); }
EXPORT int BPOSLib_IssueName(char *s) { return get_text(s, cur.txn.type ? "VISA" : ""); }
EXPORT int BPOSLib_emvAID(char *s) { return get_text(s, cur.txn.type ? "A0000000031010" : ""); }
EXPORT int BPOSLib_RRN(char *s) { return get_text(s, cur.txn.rrn); }
EXPORT int BPOSLib_AuthCode(char *s) { return get_text(s, cur.txn.auth); }
EXPORT int BPOSLib_DateTime(char *s) { return get_text(s, cur.txn.date_time); }
EXPORT int BPOSLib_Currency(char *s) { return get_text(s, cur.txn.type ? "UAH" : ""); }
EXPORT int BPOSLib_CurrencyCode(char *s) { return get_text(s, cur.txn.type ? "980" : ""); }
EXPORT int BPOSLib_Receipt(char *s) { return get_text(s, cur.receipt); }
EXPORT int BPOSLib_TerminalInfo(char *s) { return get_text(s, cur.terminal_info); }
EXPORT int BPOSLib_ScenarioData(char *s) { return get_text(s, ""); }
EXPORT int BPOSLib_LibraryVersion(char *s) { return get_text(s, "cBPOSLib stand-in 1.0"); }
EXPORT unsigned char BPOSLib_TxnType(void) { return (unsigned char)cur.txn.type; }
EXPORT int BPOSLib_InvoiceNum(void) { return (int)cur.txn.invoice; }
EXPORT int BPOSLib_Amount(void) { return (int)cur.txn.amount; }
EXPORT int BPOSLib_AddAmount(void) { return (int)cur.txn.add_amount; }
EXPORT int BPOSLib_TxnNum(void) { return (int)cur.txn_num; }
EXPORT int BPOSLib_EntryMode(void) { return cur.txn.type ? 5 : 0; } /* chip */
EXPORT unsigned char BPOSLib_SignVerif(void) { return 0; }
EXPORT int BPOSLib_TotalsDebitNum(void) { return (int)cur.totals[0]; }
EXPORT int BPOSLib_TotalsDebitAmt(void) { return (int)cur.totals[1]; }
EXPORT int BPOSLib_TotalsCreditNum(void) { return (int)cur.totals[2]; }
EXPORT int BPOSLib_TotalsCreditAmt(void) { return (int)cur.totals[3]; }
EXPORT int BPOSLib_TotalsCancelledNum(void) { return (int)cur.totals[4]; }
EXPORT int BPOSLib_TotalsCancelledAmt(void) { return (int)cur.totals[5]; }

/* ---- exports the driver does not call ---- */

#define NOT_SUPPORTED(name, params) \
    EXPORT int BPOSLib_##name params { \
        if (begin(1)) reject(1000, #name " is not supported by this stand-in"); \
        return end_cmd(#name "()"); \
    }
#define EMPTY_TEXT(name) EXPORT int BPOSLib_##name(char *s) { return get_text(s, ""); }
#define ZERO(name) EXPORT int BPOSLib_##name(void) { return 0; }

NOT_SUPPORTED(UseMac, (unsigned char type, const char *key))
NOT_SUPPORTED(PurchaseService, (unsigned char idx, unsigned int amount, const char *params))
NOT_SUPPORTED(IdentifyCard, (unsigned char idx, const char *curr, unsigned char acc))
NOT_SUPPORTED(GetTxnNum, (void))
NOT_SUPPORTED(GetTxnDataByOrder, (unsigned int order))
NOT_SUPPORTED(GetTxnDataByInv, (unsigned int invoice, unsigned char idx))
NOT_SUPPORTED(ReqReceiptByInv, (unsigned int invoice, unsigned char idx))
NOT_SUPPORTED(SetControlMode, (int ctrl))
NOT_SUPPORTED(ReadKey, (unsigned char timeout))
NOT_SUPPORTED(DisplayText, (unsigned char beep))
NOT_SUPPORTED(SetLine, (unsigned char row, unsigned char col, char *text, unsigned char invert))
NOT_SUPPORTED(ExchangeStatuses, (unsigned char status))
NOT_SUPPORTED(Completion, (unsigned char idx, unsigned int amount, char *rrn, unsigned int invoice))
NOT_SUPPORTED(ReadCard, (void))
NOT_SUPPORTED(Balance, (unsigned char idx, char *curr, unsigned char acc))
NOT_SUPPORTED(Deposit, (unsigned char idx, unsigned int amount, char *curr, unsigned char acc))
NOT_SUPPORTED(POSExTransaction, (void))
NOT_SUPPORTED(SelectApp, (char *name, unsigned int app))
NOT_SUPPORTED(CloseApp, (void))
NOT_SUPPORTED(StartScenario, (unsigned int id, char *data))
NOT_SUPPORTED(SetExtraPrintData, (char *data))
NOT_SUPPORTED(SetExtraXmlData, (char *data))
NOT_SUPPORTED(SendFile, (char *path, unsigned char type, unsigned char cmd))
NOT_SUPPORTED(SetScreen, (unsigned int screen))
NOT_SUPPORTED(CashAdvance, (unsigned char idx, unsigned int amount, char *curr, unsigned char acc))
NOT_SUPPORTED(ReadBankCard, (void))
NOT_SUPPORTED(CheckTerminal, (void))
NOT_SUPPORTED(ReqDataFile, (void))
EMPTY_TEXT(Track3)
EMPTY_TEXT(RNK)
EMPTY_TEXT(AddData)
EMPTY_TEXT(DiscountName)
EMPTY_TEXT(ECRDataTM)
EMPTY_TEXT(CryptedData)
EMPTY_TEXT(ExtraCardData)
EMPTY_TEXT(DataFile)
EMPTY_TEXT(PanHash)
ZERO(TermStatus)
ZERO(Key)
ZERO(TrnStatus)
ZERO(TrnBatchNum)
ZERO(DiscountAttribute)
ZERO(FlagAcquirer)
ZERO(SlipPrinted)
