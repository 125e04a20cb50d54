/*
 * Page layout of the LANRILOR report (embedded in Lanrilor.Bcf.Core as
 * Lanrilor.Bcf.Core.ReportLayout.js, inlined at the end of the HTML by LanrilorReportService).
 * Once the images are loaded, the body's section.page elements are moved into a hidden
 * .report-layout-source and their content is poured into A4 pages inside .report-layout-pages:
 * each page keeps the section's classes, holds a .report-page-body and a .report-page-number, and
 * a section that overflows continues on .report-continuation pages (header repeated, footer
 * cloned). Tables and the localisation text split between pages; [data-report-keep-together]
 * blocks move whole. data-report-anchor becomes the id of the laid-out element and each
 * [data-report-page-ref] receives the page number of its target. On failure a
 * .report-layout-warning is shown and the unlaid content stays visible.
 */
(function () {
    'use strict';
    var pages, allPages = [];

    function div(className, text) {
        var element = document.createElement('div');
        element.className = className;
        if (text) element.textContent = text;
        return element;
    }

    function is(node, selector) {
        return node.nodeType === 1 && (node.matches || node.msMatchesSelector).call(node, selector);
    }

    // Units of a section: its children, with the [data-report-flow] and .coverBody wrappers opened.
    function units(parent, out) {
        Array.prototype.forEach.call(parent.childNodes, function (node) {
            if (is(node, '[data-report-flow], .coverBody')) units(node, out);
            else if (node.nodeType === 1 || node.textContent.trim()) out.push(node);
        });
        return out;
    }

    function empty(element) {
        return !Array.prototype.some.call(element.childNodes, function (node) {
            return node.nodeName !== 'THEAD' && (node.nodeType === 1 || node.textContent.trim());
        });
    }

    function layoutSection(section) {
        var flow = units(section, []);
        var header = flow.filter(function (node) { return is(node, 'header.head'); })[0];
        // Absolutely placed boxes (footer, cover legal line) sit on the page, outside the flow.
        var furniture = flow.filter(function (node) { return node.nodeType === 1 && getComputedStyle(node).position === 'absolute'; });
        flow = flow.filter(function (node) { return furniture.indexOf(node) < 0; });
        var state = null, chain = [];

        function newPage() {
            var first = state === null;
            var page = section.cloneNode(false);
            var body = div('report-page-body');
            page.appendChild(body);
            if (!first) {
                page.removeAttribute('data-report-anchor');
                page.classList.add('report-continuation');
            }
            furniture.forEach(function (node) {
                if (first) page.appendChild(node);
                else if (is(node, '.footer')) page.appendChild(node.cloneNode(true));
            });
            pages.appendChild(page);
            allPages.push(page);
            if (!first && header) {
                body.appendChild(header.cloneNode(true));
                body.appendChild(div('report-continuation-label', 'Suite de la page précédente'));
            }
            var box = page.getBoundingClientRect();
            var limit = box.bottom - parseFloat(getComputedStyle(page).paddingBottom);
            Array.prototype.forEach.call(page.children, function (node) {
                if (node !== body) limit = Math.min(limit, node.getBoundingClientRect().top);
            });
            state = { body: body, limit: limit, count: 0 };
        }

        function nextPage() {
            for (var i = chain.length - 1; i >= 0; i--) {
                if (empty(chain[i].clone)) chain[i].clone.parentNode.removeChild(chain[i].clone);
            }
            newPage();
            var parent = state.body;
            chain.forEach(function (entry) {
                entry.clone = entry.node.cloneNode(false);
                if (entry.head) entry.clone.appendChild(entry.head.cloneNode(true));
                if (is(entry.clone, '.localisationRow')) entry.clone.classList.add('report-text-continuation');
                parent.appendChild(entry.clone);
                parent = entry.clone;
            });
        }

        function fits() {
            return state.body.getBoundingClientRect().bottom <= state.limit + 1;
        }

        function place(node) {
            var parent = chain.length ? chain[chain.length - 1].clone : state.body;
            parent.appendChild(node);
            if (fits()) {
                state.count++;
                return;
            }
            var splitHere = is(node, 'table, tbody, .localisationRow > div');
            var splittable = !is(node, '[data-report-keep-together]') && (splitHere || is(node, '.localisationRow'));
            if (splittable && (splitHere || state.count === 0)) {
                // The container is cut: an empty copy stays here and its children follow one by one.
                var entry = { node: node, clone: node.cloneNode(false), head: node.tHead || null };
                parent.replaceChild(entry.clone, node);
                chain.push(entry);
                Array.prototype.slice.call(node.childNodes).forEach(place);
                chain.pop();
            } else if (state.count === 0) {
                // Taller than a whole page: it stays here and overflows.
                state.count++;
            } else {
                parent.removeChild(node);
                nextPage();
                place(node);
            }
        }

        newPage();
        flow.forEach(place);
    }

    function layout() {
        var sections = Array.prototype.slice.call(document.querySelectorAll('body > section.page'));
        if (!sections.length) return;
        var source = div('report-layout-source');
        pages = div('report-layout-pages');
        sections[0].parentNode.insertBefore(source, sections[0]);
        source.parentNode.insertBefore(pages, source);
        sections.forEach(function (section) { source.appendChild(section); });
        try {
            sections.forEach(layoutSection);
            allPages.forEach(function (page, index) {
                page.setAttribute('data-report-page', String(index + 1));
                page.appendChild(div('report-page-number', 'Page ' + (index + 1) + ' / ' + allPages.length));
            });
            Array.prototype.forEach.call(pages.querySelectorAll('[data-report-anchor]'), function (element) {
                element.id = element.getAttribute('data-report-anchor');
            });
            Array.prototype.forEach.call(document.querySelectorAll('[data-report-page-ref]'), function (element) {
                var target = document.getElementById(element.getAttribute('data-report-page-ref'));
                var page = target && target.closest('.report-layout-pages > .page');
                if (page) element.textContent = page.getAttribute('data-report-page');
            });
            source.parentNode.removeChild(source);
        } catch (error) {
            // The content already laid out stays in its pages and the rest is shown unpaginated.
            source.className = '';
            pages.parentNode.insertBefore(div('report-layout-warning',
                'La mise en page A4 du compte rendu a échoué (' + (error && error.message) + ') : la suite est affichée sans pagination.'), pages);
        }
    }

    if (document.readyState === 'complete') layout();
    else window.addEventListener('load', layout);
})();
