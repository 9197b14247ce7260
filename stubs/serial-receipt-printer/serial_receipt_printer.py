#!/usr/bin/env python3
"""A stand-in for a serial (COM port) ESC/POS thermal receipt printer with a cash drawer on its
drawer port.

It opens a pseudo-terminal and links its slave side to a device name that Mono's
SerialPort.GetPortNames lists (default /dev/ttyUSBnxprn0), so the till can pick that name as its
serial receipt port. Everything the till writes is decoded as the printer would: ESC @ (reset),
ESC a (alignment), ESC E (bold), ESC ! (print mode), ESC d (feed), LF, GS V (cut) and ESC p (drawer
pulse); text is code page 437. Each job (it starts with ESC @ and ends at the cut, or when the line
goes quiet) is laid out on a paper of --columns characters and written as a text file
receipt-<time>-<n>.txt in --out; drawer pulses are appended to drawer.log there. Each finished job
is also announced on stdout ("printed <file>" / "drawer pulse").

The till's process needs ptyserial.so (built from ptyserial.c beside this file) in LD_PRELOAD,
because a pseudo-terminal lacks the modem-control lines that Mono's SerialPort sets on open.

Usage: serial_receipt_printer.py [--link /dev/ttyUSBnxprn0] [--out DIR] [--columns 42]
"""
import argparse
import datetime
import os
import select
import signal
import sys
import tty

ESC, GS, LF = 0x1B, 0x1D, 0x0A


class Paper:
    """Lays decoded text out on the roll, one job at a time."""

    def __init__(self, out_dir, columns):
        self.out_dir = out_dir
        self.columns = columns
        self.jobs = 0
        self.reset_job()

    def reset_job(self):
        self.lines = []
        self.current = bytearray()
        self.align = 0
        self.bold = False
        self.mode = 0
        self.cut = False
        self.pulses = 0
        self.line_bold = False
        self.line_mode = 0

    def has_content(self):
        return bool(self.lines or self.current or self.pulses)

    def text(self, data):
        if not self.current:
            self.line_bold, self.line_mode = self.bold, self.mode
        self.current.extend(data)

    def line_feed(self):
        text = bytes(self.current).decode('cp437', errors='replace')
        width = self.columns // 2 if self.line_mode & 0x20 else self.columns
        if self.line_mode & 0x20:
            # Double width: each character takes two columns of the roll.
            text = ' '.join(text)
            width = self.columns
        if self.align == 1:
            text = text.center(width).rstrip()
        elif self.align == 2:
            text = text.rjust(width)
        self.lines.append(text.rstrip())
        self.current = bytearray()

    def finish_job(self):
        if self.current:
            self.line_feed()
        if not self.has_content():
            self.reset_job()
            return
        while self.lines and self.lines[-1] == '':
            self.lines.pop()
        stamp = datetime.datetime.now()
        if self.pulses:
            with open(os.path.join(self.out_dir, 'drawer.log'), 'a', encoding='utf-8') as log:
                for _ in range(self.pulses):
                    log.write(stamp.isoformat(timespec='seconds') + ' drawer pulse\n')
            print('drawer pulse', flush=True)
        if self.lines:
            self.jobs += 1
            name = 'receipt-%s-%d.txt' % (stamp.strftime('%Y%m%d-%H%M%S'), self.jobs)
            body = '\n'.join(self.lines) + '\n'
            if self.cut:
                body += '-' * self.columns + ' (cut)\n'
            path = os.path.join(self.out_dir, name)
            # Written under a temporary name first, so a reader never sees half a receipt.
            with open(path + '.part', 'w', encoding='utf-8') as handle:
                handle.write(body)
            os.replace(path + '.part', path)
            print('printed ' + path, flush=True)
        self.reset_job()


class EscPosDecoder:
    """Feeds bytes one at a time; commands with parameters wait for their parameter bytes."""

    def __init__(self, paper):
        self.paper = paper
        self.pending = bytearray()

    def feed(self, data):
        for byte in data:
            self.pending.append(byte)
            if self.try_command():
                self.pending = bytearray()

    def try_command(self):
        p = self.pending
        first = p[0]
        if first == LF:
            self.paper.line_feed()
            return True
        if first == 0x0D:
            return True
        if first not in (ESC, GS):
            if first >= 0x20:
                self.paper.text(bytes([first]))
            return True
        if len(p) < 2:
            return False
        cmd = p[1]
        if first == ESC:
            if cmd == 0x40:  # ESC @: reset, and so the start of a new job
                if self.paper.has_content():
                    self.paper.finish_job()
                self.paper.align, self.paper.bold, self.paper.mode = 0, False, 0
                return True
            if cmd in (0x61, 0x45, 0x21, 0x64, 0x4A, 0x4D, 0x2D, 0x47, 0x74, 0x33, 0x20, 0x7B):
                if len(p) < 3:
                    return False
                value = p[2]
                if cmd == 0x61:
                    self.paper.align = value if value < 3 else value - 0x30
                elif cmd == 0x45:
                    self.paper.bold = bool(value & 1)
                elif cmd == 0x21:
                    self.paper.mode = value
                elif cmd == 0x64:
                    if self.paper.current:
                        self.paper.line_feed()
                    for _ in range(value):
                        self.paper.line_feed()
                return True
            if cmd == 0x70:  # ESC p m t1 t2: pulse the drawer port
                if len(p) < 5:
                    return False
                self.paper.pulses += 1
                return True
            return True
        # GS commands
        if cmd == 0x56:  # GS V m [n]: cut
            if len(p) < 3:
                return False
            if p[2] in (0x41, 0x42, 65, 66) and len(p) < 4:
                return False
            self.paper.cut = True
            self.paper.finish_job()
            return True
        if cmd in (0x21, 0x42, 0x4C, 0x57, 0x68, 0x77, 0x48, 0x66):
            return len(p) >= 3
        return True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--link', default='/dev/ttyUSBnxprn0')
    parser.add_argument('--out', default=os.path.join(os.getcwd(), 'serial-receipts'))
    parser.add_argument('--columns', type=int, default=42)
    parser.add_argument('--idle', type=float, default=0.7,
                        help='seconds of silence that end a job with no cut')
    args = parser.parse_args()

    os.makedirs(args.out, exist_ok=True)
    master, slave = os.openpty()
    tty.setraw(slave)
    slave_name = os.ttyname(slave)
    if os.path.lexists(args.link):
        os.unlink(args.link)
    os.symlink(slave_name, args.link)

    def stop(*_):
        try:
            if os.path.islink(args.link) and os.readlink(args.link) == slave_name:
                os.unlink(args.link)
        finally:
            sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    paper = Paper(args.out, args.columns)
    decoder = EscPosDecoder(paper)
    print('ready %s -> %s, receipts in %s' % (args.link, slave_name, args.out), flush=True)
    # The slave stays open here too, so the line does not hang up between the till's jobs.
    while True:
        readable, _, _ = select.select([master], [], [], args.idle)
        if not readable:
            if paper.has_content():
                paper.finish_job()
            continue
        try:
            data = os.read(master, 4096)
        except OSError:
            continue
        decoder.feed(data)


if __name__ == '__main__':
    main()
