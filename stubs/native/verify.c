/* Stand-in for the maker's verify library, which can't be had: only doVerify. It reads the STL
 * (ASCII or binary) at source and writes <source without extension>.vmf, ending in "<source> was
 * GOOD" when every edge is shared by exactly two facets, else "<source> was BAD" and a copy of the
 * model at target. Backslashes in paths are read as '/'; args is not read. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { float v[3]; } Vertex;
typedef struct { Vertex a, b; } Edge;

static char *local_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static int compare_vertex(const Vertex *x, const Vertex *y)
{
    for (int i = 0; i < 3; i++)
        if (x->v[i] != y->v[i])
            return x->v[i] < y->v[i] ? -1 : 1;
    return 0;
}

static int compare_edge(const void *x, const void *y)
{
    const Edge *e = x, *f = y;
    int c = compare_vertex(&e->a, &f->a);
    return c ? c : compare_vertex(&e->b, &f->b);
}

/* Reads the facets' corners, three a facet; returns their count, or -1 if the file can't be read. */
static long read_stl(const char *path, Vertex **corners)
{
    FILE *f = fopen(path, "rb");
    *corners = NULL;
    if (!f)
        return -1;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(size + 1);
    long got = (long)fread(data, 1, size, f);
    fclose(f);
    data[got] = 0;

    long count = 0, capacity = 0;
    unsigned int facets = 0;
    if (got >= 84)
        memcpy(&facets, data + 80, 4);
    if (got >= 84 && got == 84 + 50L * facets) {
        *corners = malloc(sizeof(Vertex) * 3 * (facets ? facets : 1));
        for (unsigned int i = 0; i < facets; i++)
            memcpy(*corners + 3 * i, data + 84 + 50L * i + 12, 36);
        count = 3L * facets;
    } else {
        for (char *p = strstr(data, "vertex"); p; p = strstr(p, "vertex")) {
            p += 6;
            if (count == capacity)
                *corners = realloc(*corners, sizeof(Vertex) * (capacity = capacity * 2 + 48));
            for (int i = 0; i < 3; i++)
                (*corners)[count].v[i] = strtof(p, &p);
            count++;
        }
        count -= count % 3;
    }
    free(data);
    return count;
}

static void copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buffer[65536];
    size_t n;
    while (out && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    if (out)
        fclose(out);
    if (in)
        fclose(in);
}

void doVerify(const char *source, const char *target, const char *args)
{
    (void)args;
    char *source_path = local_path(source), *target_path = local_path(target);
    char *vmf_path = malloc(strlen(source_path) + 5);
    strcpy(vmf_path, source_path);
    char *dot = strrchr(vmf_path, '.');
    if (dot && !strchr(dot, '/'))
        *dot = 0;
    strcat(vmf_path, ".vmf");

    Vertex *corners;
    long count = read_stl(source_path, &corners);
    FILE *vmf = fopen(vmf_path, "w");
    if (vmf && count < 0)
        fprintf(vmf, "Unable to read %s\n", source);
    if (vmf && count >= 0) {
        long edge_count = 0, open_edges = 0;
        Edge *edges = malloc(sizeof(Edge) * (count ? count : 1));
        for (long i = 0; i < count; i++) {
            Vertex a = corners[i], b = corners[i % 3 == 2 ? i - 2 : i + 1];
            int order = compare_vertex(&a, &b);
            if (order == 0)
                continue;
            edges[edge_count].a = order < 0 ? a : b;
            edges[edge_count++].b = order < 0 ? b : a;
        }
        qsort(edges, edge_count, sizeof(Edge), compare_edge);
        for (long i = 0, j; i < edge_count; i = j) {
            for (j = i + 1; j < edge_count && compare_edge(&edges[i], &edges[j]) == 0; j++)
                ;
            if (j - i != 2)
                open_edges++;
        }
        fprintf(vmf, "Facets: %ld\nEdges not shared by two facets: %ld\n", count / 3, open_edges);
        fprintf(vmf, "%s was %s\n", source, open_edges == 0 ? "GOOD" : "BAD");
        if (open_edges != 0)
            copy_file(source_path, target_path);
        free(edges);
    }
    if (vmf)
        fclose(vmf);
    free(corners);
    free(vmf_path);
    free(target_path);
    free(source_path);
}
