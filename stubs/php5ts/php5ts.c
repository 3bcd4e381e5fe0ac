/*
 * Stand-in for the PHP engine library (php5ts, a Windows DLL that can't be had here).
 * It exports only the entry points that ZalnoNo.PHP calls (SAPIBase, PhpEngine), with the signatures
 * that PhpEngine declares, and hands each script to Debian's php-cgi: a CGI/1.1 environment from the
 * registered server variables, the POST body read through read_post, the ini override as -c, and
 * php-cgi's status, headers and body passed back through the sapi module's callbacks.
 */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef void ***tsrm_ls_t;

typedef struct { char *filename; } zend_file_handle;

typedef struct {
	char *name;
	char *version;
	int globals_size;
	void (*globals_ctor)(void *globals, tsrm_ls_t tsrm_ls);
	void (*globals_dtor)(void *globals, tsrm_ls_t tsrm_ls);
	int (*module_shutdown_func)(int type, int module_number, tsrm_ls_t tsrm_ls);
	int (*request_startup_func)(tsrm_ls_t tsrm_ls);
	int (*request_shutdown_func)(tsrm_ls_t tsrm_ls);
} zend_module_entry;

typedef struct {
	char *name;
	char *pretty_name;
	int (*ub_write)(const char *str, unsigned int length, tsrm_ls_t tsrm_ls);
	void (*flush)(void *server_context);
	int (*send_headers)(unsigned char send_default_content_type, int code, const char *status_line, tsrm_ls_t tsrm_ls);
	void (*send_header)(const char *header, tsrm_ls_t tsrm_ls);
	int (*read_post)(char *buffer, unsigned int count, tsrm_ls_t tsrm_ls);
	char *(*read_cookies)(tsrm_ls_t tsrm_ls);
	void (*register_server_variables)(void *track_vars_array, tsrm_ls_t tsrm_ls);
	void (*log_message)(const char *message, tsrm_ls_t tsrm_ls);
	char *php_ini_path_override;
} sapi_module_struct;

/* The track-vars array: "NAME=value" strings, the child's environment. */
typedef struct { char **vars; int count; int size; } zval;

/* Resource 1: the SAPI globals; server_context comes first, as the host expects. */
typedef struct { void *server_context; zval env; } sapi_globals_struct;

/* One thread's resources: [0] the SAPI globals, [1] the host module's globals. */
typedef struct thread_resources {
	void **resources;
	void *slots[2];
	struct thread_resources *next;
} thread_resources;

#define MODULE_PERSISTENT 1
#define HOST_MODULE_NUMBER 1

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static thread_resources *threads;
static __thread thread_resources *current;
/* tsrm_shutdown frees every thread's resources: a thread's pointer from before it is stale. */
static int generation;
static __thread int current_generation;
static sapi_module_struct *sapi;
static zend_module_entry *module;

static void alloc_module_globals(thread_resources *t)
{
	if (module && module->globals_size > 0 && !t->slots[1]) {
		t->slots[1] = calloc(1, module->globals_size);
		if (module->globals_ctor)
			module->globals_ctor(t->slots[1], &t->resources);
	}
}

static thread_resources *thread_get(void)
{
	if (!current || current_generation != generation) {
		thread_resources *t = calloc(1, sizeof *t);
		t->resources = t->slots;
		t->slots[0] = calloc(1, sizeof(sapi_globals_struct));
		pthread_mutex_lock(&lock);
		t->next = threads;
		threads = t;
		alloc_module_globals(t);
		pthread_mutex_unlock(&lock);
		current = t;
		current_generation = generation;
	}
	return current;
}

#define SG(t) ((sapi_globals_struct *)(t)->slots[0])

int tsrm_startup(int expected_threads, int expected_resources, int debug_level, char *debug_filename)
{
	return 1;
}

void *ts_resource_ex(int id, unsigned int *th_id)
{
	thread_resources *t = thread_get();
	return id == 0 ? (void *)&t->resources : t->slots[id - 1];
}

void tsrm_shutdown(void)
{
	pthread_mutex_lock(&lock);
	while (threads) {
		thread_resources *t = threads;
		threads = t->next;
		free(t->slots[0]);
		free(t->slots[1]);
		free(t);
	}
	generation++;
	pthread_mutex_unlock(&lock);
}

void sapi_startup(sapi_module_struct *sf)
{
	sapi = sf;
	thread_get();
}

int php_module_startup(sapi_module_struct *sf, zend_module_entry *additional_modules, unsigned int num_additional_modules)
{
	thread_resources *t;
	sapi = sf;
	module = num_additional_modules > 0 ? additional_modules : NULL;
	pthread_mutex_lock(&lock);
	for (t = threads; t; t = t->next)
		alloc_module_globals(t);
	pthread_mutex_unlock(&lock);
	return 0;
}

void sapi_shutdown(void)
{
	thread_resources *t;
	if (module && module->module_shutdown_func)
		module->module_shutdown_func(MODULE_PERSISTENT, HOST_MODULE_NUMBER, &thread_get()->resources);
	pthread_mutex_lock(&lock);
	for (t = threads; t; t = t->next) {
		if (module && module->globals_dtor && t->slots[1])
			module->globals_dtor(t->slots[1], &t->resources);
	}
	pthread_mutex_unlock(&lock);
	module = NULL;
	sapi = NULL;
}

/* The stand-in registers no ini entries of its own, so there are none to take back. */
void zend_unregister_ini_entries(int module_number, tsrm_ls_t tsrm_ls)
{
}

static void env_put(zval *env, const char *name, const char *value)
{
	size_t n = strlen(name);
	int i;
	char *entry = malloc(n + strlen(value) + 2);
	strcpy(entry, name);
	entry[n] = '=';
	strcpy(entry + n + 1, value);
	for (i = 0; i < env->count; i++) {
		if (strncmp(env->vars[i], entry, n + 1) == 0) {
			free(env->vars[i]);
			env->vars[i] = entry;
			return;
		}
	}
	if (env->count + 2 > env->size) {
		env->size = env->size ? env->size * 2 : 32;
		env->vars = realloc(env->vars, env->size * sizeof(char *));
	}
	env->vars[env->count++] = entry;
	env->vars[env->count] = NULL;
}

static const char *env_get(zval *env, const char *name)
{
	size_t n = strlen(name);
	int i;
	for (i = 0; i < env->count; i++) {
		if (strncmp(env->vars[i], name, n) == 0 && env->vars[i][n] == '=')
			return env->vars[i] + n + 1;
	}
	return NULL;
}

static void env_free(zval *env)
{
	int i;
	for (i = 0; i < env->count; i++)
		free(env->vars[i]);
	free(env->vars);
	memset(env, 0, sizeof *env);
}

void php_register_variable(char *var, char *val, zval *track_vars_array, tsrm_ls_t tsrm_ls)
{
	env_put(track_vars_array, var, val);
}

int php_request_startup(tsrm_ls_t tsrm_ls)
{
	thread_resources *t = thread_get();
	char *cookies;
	if (!sapi)
		return -1;
	env_free(&SG(t)->env);
	if (module && module->request_startup_func && module->request_startup_func(tsrm_ls) != 0)
		return -1;
	sapi->register_server_variables(&SG(t)->env, tsrm_ls);
	cookies = sapi->read_cookies(tsrm_ls);
	if (cookies)
		env_put(&SG(t)->env, "HTTP_COOKIE", cookies);
	return 0;
}

void php_request_shutdown(void *dummy)
{
	thread_resources *t = thread_get();
	if (module && module->request_shutdown_func)
		module->request_shutdown_func(&t->resources);
	env_free(&SG(t)->env);
}

typedef struct { char *data; size_t length; size_t size; } buffer;

static void buffer_add(buffer *b, const char *data, size_t n)
{
	if (b->length + n + 1 > b->size) {
		while (b->length + n + 1 > b->size)
			b->size = b->size ? b->size * 2 : 8192;
		b->data = realloc(b->data, b->size);
	}
	memcpy(b->data + b->length, data, n);
	b->length += n;
	b->data[b->length] = 0;
}

/* Runs php-cgi with the request's environment; the body goes in, stdout and stderr come back. */
static int run_cgi(zval *env, buffer *post, buffer *out, buffer *err)
{
	int in[2], o[2], e[2];
	pid_t pid;
	size_t written = 0;
	struct pollfd fds[3];
	char chunk[8192];
	char *argv[4] = { "php-cgi", NULL, NULL, NULL };
	int open_fds = 2, status;

	if (sapi->php_ini_path_override) {
		argv[1] = "-c";
		argv[2] = sapi->php_ini_path_override;
	}
	if (pipe(in) || pipe(o) || pipe(e))
		return -1;
	pid = fork();
	if (pid < 0)
		return -1;
	if (pid == 0) {
		dup2(in[0], 0);
		dup2(o[1], 1);
		dup2(e[1], 2);
		close(in[1]); close(o[0]); close(e[0]);
		environ = env->vars;
		execvp(argv[0], argv);
		_exit(127);
	}
	close(in[0]); close(o[1]); close(e[1]);
	if (post->length == 0) {
		close(in[1]);
		in[1] = -1;
	}
	while (open_fds > 0 || in[1] >= 0) {
		fds[0].fd = o[0]; fds[0].events = POLLIN;
		fds[1].fd = e[0]; fds[1].events = POLLIN;
		fds[2].fd = in[1]; fds[2].events = POLLOUT;
		if (poll(fds, 3, -1) < 0) {
			if (errno == EINTR)
				continue;
			break;
		}
		if (in[1] >= 0 && (fds[2].revents & (POLLOUT | POLLERR | POLLHUP))) {
			ssize_t n = write(in[1], post->data + written, post->length - written);
			if (n > 0)
				written += n;
			if (n <= 0 || written == post->length) {
				close(in[1]);
				in[1] = -1;
			}
		}
		for (int i = 0; i < 2; i++) {
			if (fds[i].fd >= 0 && (fds[i].revents & (POLLIN | POLLHUP | POLLERR))) {
				ssize_t n = read(fds[i].fd, chunk, sizeof chunk);
				if (n > 0) {
					buffer_add(i == 0 ? out : err, chunk, n);
				} else {
					close(fds[i].fd);
					if (i == 0) o[0] = -1; else e[0] = -1;
					open_fds--;
				}
			}
		}
	}
	waitpid(pid, &status, 0);
	return WIFEXITED(status) && WEXITSTATUS(status) != 127 ? 0 : -1;
}

/* Splits php-cgi's output into status, headers and body, and hands each on to the sapi module. */
static void send_response(buffer *out, tsrm_ls_t tsrm_ls)
{
	char *p = out->data ? out->data : "", *end = p + out->length, *status_line = NULL;
	int code = 200;
	unsigned char default_content_type = 1;

	while (p < end) {
		char *eol = memchr(p, '\n', end - p);
		char *line = p;
		if (!eol)
			break;
		p = eol + 1;
		if (eol > line && eol[-1] == '\r')
			eol--;
		*eol = 0;
		if (*line == 0)
			break;
		if (strncasecmp(line, "Status:", 7) == 0) {
			status_line = line + 7;
			while (*status_line == ' ')
				status_line++;
			code = atoi(status_line);
		} else {
			sapi->send_header(line, tsrm_ls);
			if (strncasecmp(line, "Content-type:", 13) == 0)
				default_content_type = 0;
		}
	}
	sapi->send_headers(default_content_type, code, status_line, tsrm_ls);
	if (end > p)
		sapi->ub_write(p, (unsigned int)(end - p), tsrm_ls);
	sapi->flush(SG(thread_get())->server_context);
}

int php_execute_script(zend_file_handle *primary_file, tsrm_ls_t tsrm_ls)
{
	thread_resources *t = thread_get();
	zval *env = &SG(t)->env;
	buffer post = { 0 }, out = { 0 }, err = { 0 };
	const char *length = env_get(env, "CONTENT_LENGTH"), *path = getenv("PATH");
	long remain = length ? atol(length) : 0;
	char chunk[8192];
	int result;

	while (remain > 0) {
		int n = sapi->read_post(chunk, remain < (long)sizeof chunk ? (unsigned int)remain : sizeof chunk, tsrm_ls);
		if (n <= 0)
			break;
		buffer_add(&post, chunk, n);
		remain -= n;
	}
	env_put(env, "GATEWAY_INTERFACE", "CGI/1.1");
	env_put(env, "REDIRECT_STATUS", "200");
	env_put(env, "SCRIPT_FILENAME", primary_file->filename);
	env_put(env, "PATH", path ? path : "/usr/local/bin:/usr/bin:/bin");

	result = run_cgi(env, &post, &out, &err);
	if (result == 0) {
		send_response(&out, tsrm_ls);
	}
	if (err.length > 0 || result != 0)
		sapi->log_message(result == 0 ? err.data : "php-cgi could not be run", tsrm_ls);
	free(post.data);
	free(out.data);
	free(err.data);
	return result == 0;
}
